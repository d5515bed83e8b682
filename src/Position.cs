using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Presentation;
using P = DocumentFormat.OpenXml.Presentation;
namespace RalvaTro
{
	/// <summary>
	/// Placement choices for watermark text, pairing a location on the page with a horizontal or
	/// diagonal orientation.
	/// </summary>
	public enum Position
	{
		CenterHorizontal,
		CenterDiagonal,
		TopHorizontal,
		BottomHorizontal
	}
}
