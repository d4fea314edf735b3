/*
 * Shows one 96×60 picture from a PIC file, chosen by slot number, and exports it to PNG or the
 * clipboard, or exports every slot from the current one onward. getPicImage does the decoding: for
 * each byte position it reads the four planes, builds a 4-bit mask per pixel and looks the mask up
 * in FormEditor.colorLayers. lastPic remembers the file from the last load, and onOffsetChange and
 * onSaveAll do nothing until it is set. Changing the slot box, by typing or with the < and >
 * buttons, raises TextChanged and reloads the picture.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace KB2PicEditor {
	public class FormViewer : Form {
		private ImprovedPictureBox imageBox;
		private TextBox imageOffsetBox;
		/// <summary>
		/// Set in onPicLoad before the slot number is checked, so the file is remembered even when
		/// that load fails.
		/// </summary>
		private String lastPic = "";
		/// <summary>
		/// Reused as the starting folder of the next Save All dialog.
		/// </summary>
		private String saveAll_LastSelectedFolder = "";
		
		public FormViewer() {
			Text = "PIC VIEWER";
			MaximumSize = MinimumSize = Size = new System.Drawing.Size(300,192);
			
			Button loadButton = new Button();
			loadButton.Top = 48;
			loadButton.Text = "Load PIC";
			loadButton.Click += onPicLoad;
			
			Button saveImage = new Button();
			saveImage.Top = 130;
			saveImage.Left = Width-saveImage.Width-10;
			saveImage.Text = "Save image";
			saveImage.Click += onSaveImage;
			
			Button saveToClipboard = new Button();
			saveToClipboard.Top = saveImage.Top;
			saveToClipboard.Left = saveImage.Left-saveToClipboard.Width-10;
			saveToClipboard.Text = "Clipboard";
			saveToClipboard.Click += onSaveToClipboard;
			
			Button saveAllPictures = new Button();
			saveAllPictures.Top = 80;
			saveAllPictures.Left = loadButton.Left;
			saveAllPictures.Text = "Save All";
			saveAllPictures.Click += onSaveAll;
			
			imageOffsetBox = new TextBox();
			imageOffsetBox.Width = 75;
			imageOffsetBox.Top = 0;
			imageOffsetBox.Text = "0";
			imageOffsetBox.TextChanged += onOffsetChange;
			
			Button imageOffsetMinus = new Button();
			imageOffsetMinus.Width = 32;
			imageOffsetMinus.Height = 24;
			imageOffsetMinus.Left = 0;
			imageOffsetMinus.Top = 24;
			imageOffsetMinus.Text = "<";
			// Lowers the slot by one but not below 0; text that is not a number is left unchanged.
			imageOffsetMinus.Click += (sender, args)=>{
				try {
					Int64 slot = Convert.ToInt64(imageOffsetBox.Text);
					imageOffsetBox.Text = "" + (((slot-1)<0)?(slot):(slot-1));
				}catch(Exception ) {
				}
			};
			
			Button imageOffsetPlus = new Button();
			imageOffsetPlus.Width = 32;
			imageOffsetPlus.Height = 24;
			imageOffsetPlus.Left = 32;
			imageOffsetPlus.Top = 24;
			imageOffsetPlus.Text = ">";
			// Raises the slot by one; running past the last slot is caught in onOffsetChange.
			imageOffsetPlus.Click += (sender, args)=>{
				try {
					Int64 slot = Convert.ToInt64(imageOffsetBox.Text);
					imageOffsetBox.Text = "" + (slot+1);
				}catch(Exception ) {
				}
			};
			
			imageBox = new ImprovedPictureBox();
			imageBox.Left = 100;
			imageBox.Width = 192;
			imageBox.Height = 120;
			imageBox.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			imageBox.SizeMode = PictureBoxSizeMode.StretchImage;
			imageBox.BorderStyle = BorderStyle.FixedSingle;
			
			Controls.Add(loadButton);
			Controls.Add(saveImage);
			Controls.Add(saveAllPictures);
			Controls.Add(saveToClipboard);
			Controls.Add(imageOffsetBox);
			Controls.Add(imageOffsetMinus);
			Controls.Add(imageOffsetPlus);
			Controls.Add(imageBox);
		}
		
		private void onPicLoad(Object sender, EventArgs args) {
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "PIC files|*.pic";
			
			if(dialog.ShowDialog()==DialogResult.OK) {
				lastPic = dialog.FileName;
				Int64 imageOffset = 0;
				try {
					// Each picture takes 2880 bytes: four planes of 720 bytes, 12 bytes by 60 rows
					// each. Slot 3 therefore starts at byte 8640. A negative slot counts as no number.
					imageOffset = Convert.ToUInt32(imageOffsetBox.Text)*2880L;
				}catch(Exception ) {
					MessageBox.Show("В поле номера изображения разрешается вводить только числа","Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Hand,MessageBoxDefaultButton.Button1,MessageBoxOptions.DefaultDesktopOnly);
					return;
				}
				// An OverflowException here means the slot runs past the end of the file.
				try {
					imageBox.Image = getPicImage(dialog.FileName,imageOffset);
				}catch(OverflowException ) {
					MessageBox.Show("Данный файл не содержит столько изображений","Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Hand,MessageBoxDefaultButton.Button1,MessageBoxOptions.DefaultDesktopOnly);
				}
			}
		}
		
		private void onSaveImage(Object sender, EventArgs args) {
			if(imageBox.Image!=null) {
				SaveFileDialog dialog = new SaveFileDialog();
				dialog.Filter = "PNG files|*.png";
				
				if(dialog.ShowDialog()==DialogResult.OK) {
					imageBox.Image.Save(dialog.FileName);
					MessageBox.Show("Saved");
				}
			}
		}
		
		private void onSaveToClipboard(Object sender, EventArgs args) {
			if(imageBox.Image!=null) {
				Clipboard.SetImage(imageBox.Image);
				MessageBox.Show("Copied");
			}
		}
		
		private void onSaveAll(Object sender, EventArgs args) {
			if(lastPic=="")
				return;
			
			Int64 offset = 0;
			try {
				offset = Convert.ToUInt32(imageOffsetBox.Text)*2880L;
			}catch(Exception ) {
				return;
			}
			// Read once and used to stop at the last whole slot.
			Int64 fileLength = new FileInfo(lastPic).Length;
			FolderBrowserDialog folderDialog = new FolderBrowserDialog();
			folderDialog.SelectedPath = this.saveAll_LastSelectedFolder;
			if(folderDialog.ShowDialog()==DialogResult.OK) {
				saveAll_LastSelectedFolder = folderDialog.SelectedPath;
				String path = folderDialog.SelectedPath;
				// Keeps the part after the last separator; a file x.pic yields x_0.png, x_1.png
				// and so on.
				String fname = lastPic.Substring(lastPic.LastIndexOf(Path.DirectorySeparatorChar)+1);
				// A name without a dot makes LastIndexOf return -1 and Substring throw; the catch
				// keeps the name whole.
				try {
					fname = fname.Substring(0,fname.LastIndexOf('.'));
				}catch(Exception ) {}
				Int32 i = 0;
				// Saves every whole slot from the current one up to the end of the file, numbered
				// from 0. A partial last slot is left out, as the viewer cannot show it either.
				for(;offset+2880<=fileLength;offset+=2880,i++) {
					getPicImage(lastPic,offset).Save(path+Path.DirectorySeparatorChar+fname+"_"+i+".png");
				}
				
				MessageBox.Show("Saved.");
			}
		}
		
		private void onOffsetChange(Object sender, EventArgs args) {
			if(lastPic=="")
				return;
			
			Int64 imageOffset = 0;
			try {
				// Text that is not a number, or a negative one, resets the box to "0". That raises
				// TextChanged again and reloads slot 0.
				imageOffset = Convert.ToUInt32(imageOffsetBox.Text)*2880L;
			}catch(Exception ) {
				imageOffsetBox.Text = "0";
				return;
			}
			try {
				imageBox.Image = getPicImage(lastPic,imageOffset);
				imageBox.Refresh();
			}catch(OverflowException ) {
				MessageBox.Show("Данный файл не содержит столько изображений","Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Hand,MessageBoxDefaultButton.Button1,MessageBoxOptions.DefaultDesktopOnly);
				// Steps back one slot, but not below 0. Setting the text re-enters this handler, so
				// an empty or short file fails once more at slot 0 and stops there.
				imageOffsetBox.Text = ""+Math.Max(0,imageOffset/2880-1);
			}
		}
		
		/// <summary>
		/// Rebuilds one picture from the 2880 bytes at offset. For each of the 720 byte positions
		/// it reads the same position in the four planes, 720 bytes apart; green and gray bits are
		/// negated because onSavePic stores them inverted. Pixel i of a byte comes from bit 7-i.
		/// For example, green bit 0, yellow 1, gray 1, blue 0 gives mask 1+2 = 3, which is BROWN.
		/// Mask 0 keeps the new Bitmap's transparent pixel.
		/// </summary>
		private System.Drawing.Image getPicImage(String fileName, Int64 offset) {
			System.Drawing.Bitmap image = new System.Drawing.Bitmap(96,60);
				
				using(System.IO.FileStream stream = new System.IO.FileStream(fileName,FileMode.Open,FileAccess.Read)) {
					for(Int32 y = 0;y<60;y++) {
						for(Int32 x = 0;x<12;x++) {
							stream.Position = offset;
							// ReadByte returns -1 at the end of the file, and Convert.ToByte then
							// throws OverflowException, which the callers catch.
							MByte green = new MByte(Convert.ToByte(stream.ReadByte()));
							stream.Position = 720+offset;
							MByte yellow = new MByte(Convert.ToByte(stream.ReadByte()));
							stream.Position = 1440+offset;
							MByte gray = new MByte(Convert.ToByte(stream.ReadByte()));
							stream.Position = 2160+offset;
							MByte blue = new MByte(Convert.ToByte(stream.ReadByte()));
							for(Int32 i = 0;i<8;i++) {
								Int16 colorIndex = 0;
								if(!green.getBit(7-i)) {
									colorIndex |= FormEditor.LAYER_GREEN;
								}if(yellow.getBit(7-i)) {
									colorIndex |= FormEditor.LAYER_YELLOW;
								}if(!gray.getBit(7-i)) {
									colorIndex |= FormEditor.LAYER_GRAY;
								}if(blue.getBit(7-i)) {
									colorIndex |= FormEditor.LAYER_BLUE;
								}
								if(colorIndex>0) {
									// The fifteen masks 1 to 15 each belong to exactly one key, so
									// the first match is the only one; dropping the ff alpha
									// prefix turns a key into an HTML color such as #aa5500.
									foreach(String key in FormEditor.colorLayers.Keys) {
										if(FormEditor.colorLayers[key]==colorIndex) {
											image.SetPixel(x*8+i,y,System.Drawing.ColorTranslator.FromHtml("#"+key.Substring(2)));
											break;
										}
									}
								}
							}
							// Moves to the next byte position; the four plane reads keep the same
							// 720-byte distances from it.
							offset++;
						}
					}
				}
				return image;
		}
	}
}
