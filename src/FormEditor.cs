/*
 * Converts a 96×60 picture from a PNG file or the clipboard into four bit planes and writes them
 * into a chosen slot of an existing PIC file. setPicData turns each pixel's color into a 4-bit
 * mask through colorLayers and sets the matching bit in the green, yellow, gray and blue plane
 * arrays. onSavePic later writes those arrays out, inverting green and gray. The arrays persist
 * between loads, so a save writes the picture loaded last, or blank planes if none was.
 * colorLayers is static and is also read by FormViewer to turn planes back into colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KB2PicEditor {
	public class FormEditor : Form {
		
		/// <summary>
		/// Keys for colorLayers, in the lowercase hex ARGB form that setPicData compares with
		/// Color.Name; the leading ff is full alpha.
		/// </summary>
		public const String GREEN = "ff00aa00";
		public const String YELLOW = "ffffff55";
		public const String GRAY = "ff555555";
		public const String BLUE = "ff5555ff";
		public const String DARK_BLUE = "ff0000aa";
		public const String BROWN = "ffaa5500";
		public const String BLACK = "ff000000";
		public const String BLUE_GREEN = "ff00aaaa";
		public const String VIOLET = "ffaa00aa";
		public const String RED = "ffaa0000";
		public const String LIGHT_RED = "ffff5555";
		public const String WHITE = "ffffffff";
		public const String LIGHT_GRAY = "ffaaaaaa";
		public const String AQUA = "ff55ffff";
		public const String PINK = "ffff55ff";
		
		/// <summary>
		/// Plane flags; a color's mask is the sum of its planes, e.g. RED = 1+2+4 = 7.
		/// </summary>
		public const Int32 LAYER_GREEN = 1;
		public const Int32 LAYER_YELLOW = 2;
		public const Int32 LAYER_GRAY = 4;
		public const Int32 LAYER_BLUE = 8;
		
		/// <summary>
		/// Color key to plane mask, filled by initColorLayers in the constructor;
		/// FormViewer.getPicImage reads it too.
		/// </summary>
		public static Dictionary<String,Int16> colorLayers = new Dictionary<String,Int16>();
		
		/// <summary>
		/// Indexed [byte column 0..11, row 0..59], one bit per pixel, matching one 720-byte plane
		/// of a PIC slot.
		/// </summary>
		private MByte[,] green = new MByte[12,60];
		private MByte[,] yellow = new MByte[12,60];
		private MByte[,] gray = new MByte[12,60];
		private MByte[,] blue = new MByte[12,60];
		private ImprovedPictureBox imageBox;
		private TextBox imageOffsetBox;
		
		public FormEditor() {
			Text = "PIC EDITOR";
			MaximumSize = MinimumSize = Size = new Size(300,192);
			initColorLayers();
			
			Button buttonOpenImage = new Button();
			buttonOpenImage.Text = "Load Image";
			buttonOpenImage.Click += onImageLoad;
			
			Button buttonOpenClipboard = new Button();
			buttonOpenClipboard.Top = 24;
			buttonOpenClipboard.Text = "Clipboard";
			buttonOpenClipboard.Click += onImageFromClipboard;
			
			Button buttonSavePic = new Button();
			buttonSavePic.Text = "Save to PIC";
			buttonSavePic.Top = 68;
			buttonSavePic.Click += onSavePic;
			
			Button buttonHelp = new Button();
			buttonHelp.Top = 110;
			buttonHelp.Click += showHelp;
			buttonHelp.Text = "???";
			
			Button buttonOpenViewer = new Button();
			buttonOpenViewer.Width = 120;
			buttonOpenViewer.Top = Height-buttonOpenViewer.Height-32;
			buttonOpenViewer.Text = "Open Viewer";
			buttonOpenViewer.Click += (sender, args)=>{new FormViewer().Show();};
			
			imageOffsetBox = new TextBox();
			imageOffsetBox.Width = 75;
			imageOffsetBox.Top = 48;
			imageOffsetBox.Text = "0";
			
			
			
			imageBox = new ImprovedPictureBox();
			imageBox.Left = 100;
			imageBox.Width = 192;
			imageBox.Height = 120;
			imageBox.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			imageBox.SizeMode = PictureBoxSizeMode.StretchImage;
			
			// Elements of a class array start as null, so each cell gets its own MByte before
			// setPicData or onSavePic uses it.
			for(Int32 y = 0;y<60;y++) {
				for(Int32 x = 0;x<12;x++) {
					green[x,y] = new MByte(0);
					yellow[x,y] = new MByte(0);
					gray[x,y] = new MByte(0);
					blue[x,y] = new MByte(0);
				}
			}
			
			Controls.Add(buttonOpenImage);
			Controls.Add(buttonOpenClipboard);
			Controls.Add(imageOffsetBox);
			Controls.Add(buttonSavePic);
			Controls.Add(buttonHelp);
			Controls.Add(imageBox);
			Controls.Add(buttonOpenViewer);
		}
	
		public void onImageLoad(Object sender, EventArgs args) {
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "PNG Files|*.png";
			if(dialog.ShowDialog()==DialogResult.OK) {
				Image file = Image.FromFile(dialog.FileName);
				Bitmap img = new Bitmap(file);
				// The pixels are copied into a new Bitmap so the file image can be disposed and
				// the PNG is not held open.
				file.Dispose();
				// Only 96×60 fits the planes exactly: 12 bytes of 8 pixels per row, 60 rows.
				if(img.Width!=96 || img.Height!=60) {
					MessageBox.Show("Ошибка! Размер изображения должен быть 96х60");
				}else {
					setPicData(img);
					imageBox.Image = img;
				}
			}
		}
		
		public void onImageFromClipboard(Object sender, EventArgs args) {
			Bitmap img = (Bitmap)Clipboard.GetImage();
			if(img==null) {
				MessageBox.Show("Буфер обмена не содержит изображения");
				return;
			}
			if(img.Width!=96 || img.Height!=60) {
				MessageBox.Show("Ошибка! Размер изображения должен быть 96х60");
			}else {
				setPicData(img);
				imageBox.Image = img;
			}
		}
		
		public void onSavePic(Object sender, EventArgs args) {
			// An open dialog and FileMode.Open: the picture goes into an existing PIC file,
			// replacing one 2880-byte slot and leaving the rest.
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "PIC Files|*.pic";
			if(dialog.ShowDialog()==DialogResult.OK) {
				System.IO.FileStream stream = new System.IO.FileStream(dialog.FileName,System.IO.FileMode.Open);
				Int64 offset = 0;
				try {
					// Slot number times 2880; a negative or non-numeric entry throws and aborts
					// before anything is written.
					offset = Convert.ToUInt32(imageOffsetBox.Text)*2880L;
				}catch(Exception ) {
					stream.Close();
					MessageBox.Show("В поле номера изображения разрешается вводить только числа","Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Hand,MessageBoxDefaultButton.Button1,MessageBoxOptions.DefaultDesktopOnly);
					return;
				}
				// offset walks a slot's 720 byte positions in row order, and each byte goes to the
				// same position in all four planes, 720 apart. For slot 1, row 2, column 3 the
				// green byte lands at 2880 + 27 = 2907 and the blue one at 5067. Green and gray
				// are written inverted, matching the negated reads in getPicImage.
				for(Int32 y = 0;y<60;y++) {
					for(Int32 x = 0;x<12;x++) {
						stream.Position = offset;
						stream.WriteByte(green[x,y].getNotValue());
						stream.Position = 720+offset;
						stream.WriteByte(yellow[x,y].getValue());
						stream.Position = 1440+offset;
						stream.WriteByte(gray[x,y].getNotValue());
						stream.Position = 2160+offset;
						stream.WriteByte(blue[x,y].getValue());
						offset++;
					}
				}
				stream.Close();
				stream.Dispose();
				MessageBox.Show("Saved");
			}
		}
		
		/// <summary>
		/// Pixel x goes to byte x/8, leftmost pixel in bit 7: x = 13 gives byte 1, bit 2. All four
		/// bits are cleared first, so a color missing from colorLayers leaves mask 0, which the
		/// viewer leaves transparent.
		/// </summary>
		public void setPicData(Bitmap img) {
			for(Int32 y = 0;y<60;y++) {
				for(Int32 x = 0;x<96;x++) {
					Int32 bx = x/8;
					Int32 bit = 7-(x%8);
					String color = img.GetPixel(x,y).Name;
					green[bx,y].setBit(bit,false);
					yellow[bx,y].setBit(bit,false);
					gray[bx,y].setBit(bit,false);
					blue[bx,y].setBit(bit,false);
					if(colorLayers.ContainsKey(color)) {
						if((colorLayers[color]&LAYER_GREEN)>0) {
							green[bx,y].setBit(bit,true);
						}if((colorLayers[color]&LAYER_YELLOW)>0) {
							yellow[bx,y].setBit(bit,true);
						}if((colorLayers[color]&LAYER_GRAY)>0) {
							gray[bx,y].setBit(bit,true);
						}if((colorLayers[color]&LAYER_BLUE)>0) {
							blue[bx,y].setBit(bit,true);
						}
					}
				}
			}
		}
		
		public void showHelp(Object sender, EventArgs args) {
			MessageBox.Show("KING'S BOUNTY'S 2 PIC EDITOR\nПрограмма создана Иваном Сидоровым aka PixelCrafter\n");
		}
		
		/// <summary>
		/// BLACK, for example, sets green and gray (1+4 = 5); since both are stored inverted, a
		/// black pixel writes a cleared bit in all four planes.
		/// </summary>
		private void initColorLayers() {
			colorLayers.Add(GREEN,LAYER_GREEN);
			colorLayers.Add(YELLOW,LAYER_YELLOW);
			colorLayers.Add(GRAY,LAYER_GRAY);
			colorLayers.Add(AQUA,LAYER_BLUE);
			colorLayers.Add(BLACK,LAYER_GREEN+LAYER_GRAY);
			colorLayers.Add(BLUE_GREEN,LAYER_GREEN+LAYER_BLUE);
			colorLayers.Add(BROWN,LAYER_YELLOW+LAYER_GREEN);
			colorLayers.Add(VIOLET,LAYER_GREEN+LAYER_GRAY+LAYER_YELLOW+LAYER_BLUE);
			colorLayers.Add(LIGHT_GRAY,LAYER_GREEN+LAYER_YELLOW+LAYER_BLUE);
			colorLayers.Add(RED,LAYER_GREEN+LAYER_YELLOW+LAYER_GRAY);
			colorLayers.Add(LIGHT_RED,LAYER_GRAY+LAYER_YELLOW);
			colorLayers.Add(WHITE,LAYER_YELLOW+LAYER_BLUE);
			colorLayers.Add(BLUE,LAYER_GRAY+LAYER_BLUE);
			colorLayers.Add(DARK_BLUE,LAYER_GREEN+LAYER_GRAY+LAYER_BLUE);
			colorLayers.Add(PINK,LAYER_YELLOW+LAYER_GRAY+LAYER_BLUE);
		}
	}
}
