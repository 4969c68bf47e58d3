using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	// The Shell, behind its licence check, shows the nag form with the code derived from the device id.
	public class ShellTests
	{
		// The ids of the device stand-in, stubs/native/Coredll.c.
		static readonly byte[] PresetId = Encoding.ASCII.GetBytes("STANDIN1");
		/// <summary>
		/// This must match the platform id of the native device stub, because the expected code is
		/// derived from both ids.
		/// </summary>
		static readonly byte[] PlatformId = { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF1, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0x01 };

		[Fact]
		public void NagFormShowsDeviceCode()
		{
			// The device id is hex(preset)-hex(platform); the code keeps every 4th character once '0' and '-' are gone.
			string id = (BitConverter.ToString(PresetId) + "-" + BitConverter.ToString(PlatformId)).Replace("-", "").Replace("0", "");
			// This keeps the characters at indexes 3, 7, 11 and so on. For example, "ABCDEFGH"
			// gives "DH".
			string expected = new string(id.Where((c, i) => i % 4 == 3).ToArray());

			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					Shell.Module1.Main();
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			// Forms need a single-threaded apartment. The background flag keeps a Main that never
			// returns from holding the test process.
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();

			Form form = null;
			// This polls for up to 300 × 100 ms = 30 s, and stops early if Main ends without
			// opening a form.
			for (int i = 0; i < 300 && form == null && thread.IsAlive; i++)
			{
				Thread.Sleep(100);
				form = Application.OpenForms.Cast<Form>().FirstOrDefault();
			}
			Assert.Null(error);
			Assert.NotNull(form);

			// Controls belong to the form's thread, so they are read through Invoke. Sorting by
			// Top makes the last label the lowest one, which must hold the code.
			Label[] labels = (Label[])form.Invoke(new Func<Label[]>(() => form.Controls.OfType<Label>().OrderBy(l => l.Top).ToArray()));
			string[] texts = labels.Select(l => (string)form.Invoke(new Func<string>(() => l.Text))).ToArray();
			form.Invoke(new MethodInvoker(form.Close));
			Assert.True(thread.Join(10000));
			Assert.Null(error);

			Assert.Contains("inserisci un serial valido!", texts);
			Assert.Equal(expected, texts.Last());
		}
	}
}
