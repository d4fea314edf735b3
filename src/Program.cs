/*
 * Starts the application on the editor window, which fills colorLayers before any viewer opens.
 */
using System;
using System.Windows.Forms;

namespace KB2PicEditor {
	internal sealed class Program {
		[STAThread]
		private static void Main(String[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new KB2PicEditor.FormEditor());
		}
	}
}
