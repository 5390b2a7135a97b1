/*
 * Tests mailing a licence request. A small SMTP responder on loopback receives the mail, and the
 * test unpacks the zip attached to it. With no server listening, sending fails, and the zip stays
 * in the temp folder to be saved by hand. The request gives licence type 2, which the mailed
 * License.xml must show as Yearly.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ChromiumConcept.Tests
{
    public class SendLicenseTests : ProgramTest
    {
        private const string Request = "{\"FirstName\":\"Ann\",\"LastName\":\"Lee\",\"Email\":\"ann@example.org\",\"NumberOfDisplays\":2,\"LicenseType\":2}";
        private static readonly string ZipPath = Path.Combine(Path.GetTempPath(), "eldeLinZip.zip");

        /// <summary>
        /// Takes one mail on the port of the tests' configuration and returns its data
        /// </summary>
        private static async Task<string> ReceiveOneMail(TcpListener listener)
        {
            // Answers each command with 250, except DATA and QUIT. After DATA it replies 354,
            // collects lines up to the lone ".", then replies 250. After QUIT it replies 221 and
            // stops. Only the collected data is returned.
            using (var client = await listener.AcceptTcpClientAsync())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                var data = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go ahead");
                        while ((line = reader.ReadLine()) != ".")
                            data.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
                return data.ToString();
            }
        }

        [Fact]
        public void RequestIsMailedAsAZipOfTheLicenseAndTheScreens()
        {
            // The port must match the SMTP port in the tests' configuration for the mail to reach
            // this listener.
            var listener = new TcpListener(IPAddress.Loopback, 2526);
            listener.Start();
            try
            {
                // The accept starts on another task before SendLicense, so the program's
                // connection is already being waited for.
                var mail = Task.Run(() => ReceiveOneMail(listener));
                FrontEnd.SendLicense(Request);
                Assert.True(mail.Wait(10000));

                Assert.Contains("To: license@localhost", mail.Result);
                var body = mail.Result.Substring(mail.Result.IndexOf("eldeLinZip.zip"));
                // After the line naming the attachment, skips that part's headers up to the first
                // blank line and skips the blank line itself. It then joins the Base64 lines until
                // a blank line or a "--" boundary.
                var base64 = string.Concat(body.Split('\n').Select(l => l.Trim()).SkipWhile(l => l.Length > 0).Skip(1).TakeWhile(l => l.Length > 0 && !l.StartsWith("--")));
                using (var zip = ZipFile.Read(new MemoryStream(Convert.FromBase64String(base64))))
                {
                    Assert.Equal(new[] { "License.xml", "Screens.txt" }, zip.EntryFileNames.OrderBy(n => n));
                    var license = new StreamReader(zip["License.xml"].OpenReader()).ReadToEnd();
                    Assert.Contains("<FirstName>Ann</FirstName>", license);
                    Assert.Contains("<LicenseType>Yearly</LicenseType>", license);
                }
                Assert.StartsWith("window.alertFromBackend(", WaitForScript("window.alertFromBackend("));
                // After a successful send, the temporary zip has been deleted.
                Assert.False(File.Exists(ZipPath));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void UnsentRequestAsksToSaveTheZip()
        {
            // Nothing listens on the SMTP port here, so sending fails, and the error alert offers
            // the saved zip instead.
            FrontEnd.SendLicense(Request);
            Assert.Equal("window.errorWithLinkAlert()", WaitForScript("window.error"));
            Assert.True(File.Exists(ZipPath));

            // Cancelling the folder dialog saves nothing and leaves the zip in place.
            var before = Application.OpenForms.Cast<Form>().ToList();
            // Runs on a worker because the call shows a folder dialog and blocks. The loop finds
            // any newly visible form and closes it through Invoke on that form's own thread.
            var saved = Task.Run(() => FrontEnd.OnOKErrorLinkClicked());
            for (var i = 0; i < 100 && !saved.Wait(100); i++)
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.IsHandleCreated && f.Visible);
                dialog?.Invoke((Action)dialog.Close);
            }
            Assert.True(saved.IsCompleted);
            // Cancelling returns an empty string, and nothing is copied to the working directory.
            Assert.Equal("", saved.Result);
            Assert.True(File.Exists(ZipPath));
            Assert.False(File.Exists("usbwall_license.zip"));
        }
    }
}
