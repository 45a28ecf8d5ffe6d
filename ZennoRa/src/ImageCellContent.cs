/*
 * Works out what a list cell shows for an attachment path. A ".thm" thumbnail is shown as it is,
 * with an empty document path. Any other file gets a type icon (PDF, DOC, DOCX, XLS, XLSX or a
 * generic one) and keeps its path as PDFDocumentPath. The extension check is lower-cased, so
 * ".PDF" matches too.
 */
using System;
using System.IO;

using Xamarin.Forms;


namespace ZennoRa
{
	public class ImageCellContent
	{
		public ImageCellContent ( string imagePath )
		{
			string extension = Path.GetExtension ( imagePath ).ToLower ();

			if ( extension == ".thm" ) {
				PDFDocumentPath = string.Empty;
				ImageCellPath   = imagePath;
				return;
			}

			string iconName;

			switch ( extension )
			{
				case ".pdf":
					iconName = "PDFDoc.png";
					break;

				case ".doc":
					iconName = "DOCDoc.png";
					break;

				case ".docx":
					iconName = "DOCXDoc.png";
					break;

				case ".xls":
					iconName = "XLSDoc.png";
					break;

				case ".xlsx":
					iconName = "XLSXDoc.png";
					break;

				default:
					iconName = "OtherDoc.png";
					break;
			}

			// Device.OnPlatform takes the iOS, Android and Windows values in that order, and only
			// the Windows one gets the "Assets/" folder prefix.
			ImageCellPath   = Device.OnPlatform<string> ( iconName, iconName, "Assets/" + iconName );
			PDFDocumentPath = imagePath;
		}


		public bool   MarkForDelete   { set; get; }

		public string ImageCellPath   { set; get; }

		public string PDFDocumentPath { set; get; }
	}
}
