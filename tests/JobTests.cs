/*
 * Exercises the picture editor end to end. Each test builds 96×60 pictures, or PIC files of
 * 2880-byte slots, in its own temporary folder. It then drives the shared editor or a newly opened
 * viewer by clicking buttons and setting the slot text box, and checks the shown bitmap, the bytes
 * on disk and the messages raised. Any action that can open a modal dialog goes through run, whose
 * timer records message boxes and passes queued answers from file or folder to the other dialogs.
 * Dispose closes every viewer and deletes the folder, while the editor stays open for the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace KB2PicEditor.Tests {
	/// <summary>
	/// Drives the editor and its viewers through their buttons, as a user would; a timer answers
	/// the modal dialogs. FormEditor fills a static palette, so the tests share one editor.
	/// </summary>
	public class JobTests : IDisposable {
		private const String NOT_A_NUMBER = "В поле номера изображения разрешается вводить только числа";
		private const String PAST_THE_END = "Данный файл не содержит столько изображений";
		/// <summary>
		/// Static, so it is created and shown once for all tests; its text box keeps whatever the
		/// last test typed, which is why tests set the slot number before relying on it.
		/// </summary>
		private static FormEditor editor = show(new FormEditor());
		/// <summary>
		/// xUnit builds a new instance per test, so every test writes into its own random folder.
		/// </summary>
		private String dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName())).FullName;
		
		public void Dispose() {
			// ToArray takes a copy first, because closing a form removes it from OpenForms while
			// it is being enumerated.
			foreach(Form viewer in Application.OpenForms.OfType<FormViewer>().ToArray()) {
				viewer.Close();
			}
			Directory.Delete(dir,true);
		}
		
		[Fact]
		public void startKeepsTheEditorRunning() {
			// The test passes only if the process is still running after five seconds; it is then
			// killed so it does not outlive the test run.
			using(Process program = Process.Start("mono","\""+typeof(FormEditor).Assembly.Location+"\"")) {
				Boolean exited = program.WaitForExit(5000);
				if(!exited) {
					program.Kill();
				}
				Assert.False(exited);
			}
		}
		
		[Fact]
		public void pictureSavedToPicLoadsBackPixelForPixel() {
			Bitmap img = new Bitmap(96,60);
			for(Int32 y = 0;y<60;y++) {
				for(Int32 x = 0;x<96;x++) {
					// Cycles through all sixteen palette indices; for example x=3, y=2 gives
					// (3+14)%16 = 1, and index 0 becomes the fully transparent colour.
					img.SetPixel(x,y,color((x+y*7)%16));
				}
			}
			String png = Path.Combine(dir,"in.png");
			img.Save(png,ImageFormat.Png);
			String path = pic(1,2,3);
			run(()=>click(editor,"Load Image"),file(png));
			assertPicture(img,shown(editor));
			FormViewer viewer = openViewer();
			// Slot 5 lies past the end of the three-slot file.
			foreach(String number in new String[] {"0","5"}) {
				box(editor).Text = number;
				// Saving at slot 5 of a three-slot file grows it to six slots, which the length
				// check below confirms: 6×2880 = 17280 bytes.
				Assert.Equal(new String[] {"Saved"},run(()=>click(editor,"Save to PIC"),file(path)));
				box(viewer).Text = number;
				run(()=>click(viewer,"Load PIC"),file(path));
				assertPicture(img,shown(viewer));
			}
			Assert.Equal(6*2880,new FileInfo(path).Length);
			// The second slot (bytes 2880 to 5759) still holds index 2, so neither save touched
			// it.
			Assert.Equal(slot(2),File.ReadAllBytes(path).Skip(2880).Take(2880));
		}
		
		[Fact]
		public void loadImageOfWrongSizeShowsMessage() {
			String png = Path.Combine(dir,"small.png");
			new Bitmap(95,60).Save(png,ImageFormat.Png);
			Image before = shown(editor);
			Assert.Equal(new String[] {"Ошибка! Размер изображения должен быть 96х60"},run(()=>click(editor,"Load Image"),file(png)));
			// The same Bitmap reference shows that the rejected image never replaced the current
			// one.
			Assert.Same(before,shown(editor));
		}
		
		[Fact]
		public void clipboardWithoutImageShowsMessage() {
			// Mono's clipboard never hands an image back, so only this branch is reachable here.
			Assert.Equal(new String[] {"Буфер обмена не содержит изображения"},run(()=>click(editor,"Clipboard")));
		}
		
		[Fact]
		public void saveToPicWithSlotNotANumberShowsMessageAndWritesNothing() {
			String path = pic(1);
			foreach(String number in new String[] {"x","-1"}) {
				box(editor).Text = number;
				Assert.Equal(new String[] {NOT_A_NUMBER},run(()=>click(editor,"Save to PIC"),file(path)));
			}
			// Both rejected saves leave the one-slot file byte for byte as written.
			Assert.Equal(slot(1),File.ReadAllBytes(path));
		}
		
		[Fact]
		public void helpShowsAboutBox() {
			Assert.Contains("PIC EDITOR",Assert.Single(run(()=>click(editor,"???"))));
		}
		
		[Fact]
		public void openViewerOpensAViewerWindow() {
			Int32 count = Application.OpenForms.OfType<FormViewer>().Count();
			Assert.True(openViewer().Visible);
			Assert.Equal(count+1,Application.OpenForms.OfType<FormViewer>().Count());
		}
		
		[Theory]
		[InlineData("x",NOT_A_NUMBER)]
		[InlineData("-1",NOT_A_NUMBER)]
		[InlineData("3",PAST_THE_END)]
		public void loadPicWithBadSlotShowsMessage(String number, String message) {
			FormViewer viewer = openViewer();
			box(viewer).Text = number;
			Assert.Equal(new String[] {message},run(()=>click(viewer,"Load PIC"),file(pic(1,2,3))));
			Assert.Null(shown(viewer));
		}
		
		[Fact]
		public void arrowsStepThroughSlotsAndStopAtZero() {
			FormViewer viewer = openViewer();
			run(()=>click(viewer,"Load PIC"),file(pic(1,2,3)));
			assertSlot(1,shown(viewer));
			click(viewer,">");
			assertSlot(2,shown(viewer));
			click(viewer,"<");
			click(viewer,"<");
			Assert.Equal("0",box(viewer).Text);
			assertSlot(1,shown(viewer));
		}
		
		[Fact]
		public void typedSlotPastTheEndStepsBackAndTextResetsToZero() {
			FormViewer viewer = openViewer();
			String path = pic(1,2,3);
			run(()=>click(viewer,"Load PIC"),file(path));
			// Setting the text loads the slot straight away. "3" is one past the last slot of this
			// file, so the viewer shows the message once, steps back to "2" and shows index 3.
			Assert.Equal(new String[] {PAST_THE_END},run(()=>box(viewer).Text = "3"));
			Assert.Equal("2",box(viewer).Text);
			assertSlot(3,shown(viewer));
			foreach(String number in new String[] {"x","-1"}) {
				// These assignments run outside run, so no timer answers dialogs here; a modal
				// dialog would block the test, and none must appear.
				box(viewer).Text = number;
				Assert.Equal("0",box(viewer).Text);
				assertSlot(1,shown(viewer));
			}
			// In a file shorter than one slot, stepping back stops at slot 0.
			File.WriteAllBytes(path,new Byte[100]);
			// With 100 bytes, even slot 0 is past the end: slot 1 fails, stepping back to slot 0
			// fails again, and the text stays at "0", giving two messages.
			Assert.Equal(new String[] {PAST_THE_END,PAST_THE_END},run(()=>box(viewer).Text = "1"));
			Assert.Equal("0",box(viewer).Text);
		}
		
		[Fact]
		public void saveImageWritesTheShownPictureAsPng() {
			FormViewer viewer = openViewer();
			run(()=>click(viewer,"Load PIC"),file(pic(9)));
			String png = Path.Combine(dir,"out.png");
			Assert.Equal(new String[] {"Saved"},run(()=>click(viewer,"Save image"),file(png)));
			Assert.Equal(ImageFormat.Png,Image.FromFile(png).RawFormat);
			assertPicture(shown(viewer),new Bitmap(png));
		}
		
		[Fact]
		public void clipboardCopiesTheShownPicture() {
			FormViewer viewer = openViewer();
			run(()=>click(viewer,"Load PIC"),file(pic(9)));
			Assert.Equal(new String[] {"Copied"},run(()=>click(viewer,"Clipboard")));
		}
		
		[Fact]
		public void saveAllWritesOnePngPerSlotFromTheCurrentOne() {
			FormViewer viewer = openViewer();
			box(viewer).Text = "x";
			String path = pic(1,2,3);
			// A partial last slot is left out.
			File.AppendAllText(path,"partial");
			Assert.Equal(new String[] {NOT_A_NUMBER},run(()=>click(viewer,"Load PIC"),file(path)));
			// run reports any dialog it has no answer for, so an empty list also proves that no
			// folder dialog opened.
			Assert.Empty(run(()=>click(viewer,"Save All")));
			box(viewer).Text = "1";
			String target = Directory.CreateDirectory(Path.Combine(dir,"all")).FullName;
			Assert.Equal(new String[] {"Saved."},run(()=>click(viewer,"Save All"),folder(target)));
			// Sorted because GetFiles returns no set order; saving from slot 1 names the two
			// remaining full slots TEST_0 and TEST_1.
			Assert.Equal(new String[] {"TEST_0.png","TEST_1.png"},Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n=>n));
			assertSlot(2,new Bitmap(Path.Combine(target,"TEST_0.png")));
			assertSlot(3,new Bitmap(Path.Combine(target,"TEST_1.png")));
		}
		
		[Fact]
		public void withNothingLoadedSaveAndCopyDoNothing() {
			FormViewer viewer = openViewer();
			Assert.Empty(run(()=>{
				click(viewer,"Save image");
				click(viewer,"Clipboard");
				click(viewer,"Save All");
			}));
		}
		
		private static T show<T>(T form) where T : Form {
			form.Show();
			return form;
		}
		
		private static FormViewer openViewer() {
			click(editor,"Open Viewer");
			// The viewer just opened is taken to be the last FormViewer in OpenForms.
			return Application.OpenForms.OfType<FormViewer>().Last();
		}
		
		private static void click(Form form, String text) {
			form.Controls.OfType<Button>().First(b=>b.Text==text).PerformClick();
		}
		
		private static TextBox box(Form form) {
			return form.Controls.OfType<TextBox>().First();
		}
		
		private static Bitmap shown(Form form) {
			// Null when the viewer has not loaded anything yet.
			return (Bitmap)form.Controls.OfType<ImprovedPictureBox>().First().Image;
		}
		
		/// <summary>
		/// Runs act while a timer reads and closes each message box and gives every other dialog
		/// the next answer; returns the messages shown.
		/// </summary>
		private static List<String> run(Action act, params Action<Form>[] answers) {
			List<String> messages = new List<String>();
			Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
			Timer timer = new Timer();
			// A WinForms timer ticks on the UI thread; the message loop of each modal dialog keeps
			// pumping, so ticks still arrive while act is blocked inside ShowDialog.
			timer.Interval = 100;
			timer.Tick += (s, e)=>{
				// Setting DialogResult closes a modal form, so the list is copied before any
				// answers are given.
				foreach(Form form in Application.OpenForms.Cast<Form>().Where(f=>f.Modal && f.Visible).ToArray()) {
					// Only forms with a private msgbox_text field are treated as message boxes;
					// their text is recorded and they are accepted.
					FieldInfo text = form.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance);
					if(text!=null) {
						messages.Add((String)text.GetValue(form));
						form.DialogResult = DialogResult.OK;
					}else if(queue.Count>0) {
						queue.Dequeue()(form);
					}else {
						messages.Add("unexpected dialog: "+form.Text);
						form.DialogResult = DialogResult.Cancel;
					}
				}
			};
			timer.Start();
			try {
				act();
			}finally {
				// Disposed in finally so a failing act cannot leave the timer answering dialogs in
				// later tests.
				timer.Dispose();
			}
			// Every queued answer must have been used, which means each expected dialog really
			// appeared.
			Assert.Empty(queue);
			return messages;
		}
		
		private static Action<Form> file(String path) {
			return form=>{
				// The exact type and editable style pick the plain file-name combo box, not
				// derived or drop-down-list combos in the same dialog.
				form.Controls.OfType<ComboBox>().First(c=>c.GetType()==typeof(ComboBox) && c.DropDownStyle==ComboBoxStyle.DropDown).Text = path;
				form.Controls.OfType<Button>().First(b=>b.Text=="Open" || b.Text=="Save").PerformClick();
			};
		}
		
		/// <summary>
		/// Walks Mono's folder tree from the desktop through My Computer down to path, selects it
		/// and clicks OK.
		/// </summary>
		private static Action<Form> folder(String path) {
			Func<TreeNode,String> real = n=>(String)n.GetType().GetProperty("RealPath",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance).GetValue(n,null);
			return form=>{
				TreeView tree = form.Controls.OfType<TreeView>().First();
				TreeNode node = tree.Nodes[0];
				while(real(node)!=path) {
					node.Expand();
					// A child matches if its path is a prefix of path on a slash boundary. For
					// /tmp/abc/all, the node /tmp matches because "/tmp/abc/all/" starts with
					// "/tmp/". First throws if no child matches.
					node = node.Nodes.Cast<TreeNode>().First(n=>real(n)=="MyComputer://" || (path+"/").StartsWith(real(n).TrimEnd('/')+"/"));
				}
				tree.SelectedNode = node;
				form.Controls.OfType<Button>().First(b=>b.Text=="OK").PerformClick();
			};
		}
		
		private static Color color(Int32 index) {
			// Finds the palette entry whose value is the index and parses its hexadecimal key as
			// an ARGB value.
			return index==0 ? Color.FromArgb(0) : Color.FromArgb(Convert.ToInt32(FormEditor.colorLayers.First(p=>p.Value==index).Key,16));
		}
		
		/// <summary>
		/// One slot as the format lays it out: even pixels have the index, odd ones are transparent.
		/// </summary>
		private static Byte[] slot(Int32 index) {
			Byte[] planes = new Byte[2880];
			for(Int32 i = 0;i<2880;i++) {
				// The 2880 bytes are four planes of 720 bytes each (720×8 = 96×60 pixels); the
				// plane number 0 to 3 selects layer bit 1, 2, 4 or 8.
				Int32 layer = 1<<(i/720);
				Boolean inverted = layer==FormEditor.LAYER_GREEN || layer==FormEditor.LAYER_GRAY;
				// In inverted planes the 0x55 bits are always set, and the 0xAA bits are set when
				// the index lacks that layer bit. Non-inverted planes get 0xAA only when the bit
				// is present.
				planes[i] = (Byte)((((index&layer)>0)!=inverted ? 0xAA : 0)|(inverted ? 0x55 : 0));
			}
			return planes;
		}
		
		private String pic(params Int32[] indexes) {
			// Always the same name, so each call overwrites the previous file, and the TEST stem
			// appears in Save All output.
			String path = Path.Combine(dir,"TEST.pic");
			File.WriteAllBytes(path,indexes.SelectMany(slot).ToArray());
			return path;
		}
		
		private static void assertSlot(Int32 index, Bitmap img) {
			// Pixel 94 of the bottom row is even and carries the slot's index, while odd pixel 95
			// must be fully transparent.
			Assert.Equal(color(index).ToArgb(),img.GetPixel(94,59).ToArgb());
			Assert.Equal(0,img.GetPixel(95,59).ToArgb());
		}
		
		private static void assertPicture(Bitmap expected, Bitmap actual) {
			for(Int32 y = 0;y<60;y++) {
				for(Int32 x = 0;x<96;x++) {
					Assert.Equal(expected.GetPixel(x,y).ToArgb(),actual.GetPixel(x,y).ToArgb());
				}
			}
		}
	}
}
