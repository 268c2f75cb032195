/*
 * Drops base64-encoded XML task files into workspace_actions, runs the service until they are
 * consumed, and opens the produced .galvolin with the private half of a static RSA pair whose
 * public key went into the task's group. A successful task secures the source into
 * workspaces/<DomainId>/<entity Id>/report.txt.galvolin and removes the source; a failing one is
 * moved to the Failed folder as XML with retries and the original content. Task names and temp
 * folders carry strId, so Dispose cleans up only this test's files.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// Task files in workspace_action_base_folder/workspace_actions, through the service's own start.
    /// </summary>
    public class WorkspaceTaskTests : IDisposable
    {
        static readonly string strBase = ConfigurationManager.AppSettings["workspace_action_base_folder"];
        static readonly string strQueue = Path.Combine(strBase, "workspace_actions");
        /// <summary>
        /// One 2048-bit key pair is shared by every test in the class: its public XML goes into
        /// each task's EncryptionKey and its private key opens the output.
        /// </summary>
        static readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        readonly string strId = Guid.NewGuid().ToString("N");

        static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        string Domain { get { return "ws6-" + strId; } }
        /// <summary>
        /// The expected output path: DomainId and entity Id from collab_entity, with the file name
        /// from collab_file's path plus .galvolin.
        /// </summary>
        string WorkspaceFile { get { return Path.Combine(strBase, "workspaces", Domain, "e1", "report.txt.galvolin"); } }

        /// <summary>
        /// Writes the text into a per-test temp folder and returns the file's full path.
        /// </summary>
        string fnSource(string strName, string strText)
        {
            string strDir = Path.Combine(Path.GetTempPath(), "ws6-" + strId);
            Directory.CreateDirectory(strDir);
            File.WriteAllText(Path.Combine(strDir, strName), strText);
            return Path.Combine(strDir, strName);
        }

        // Writes a task file as the handler reads it and returns its text; bEntity false leaves out collab_entity.
        string fnDropTask(string strName, string strSrc, bool bEntity = true)
        {
            // The group's EncryptionKey is the base64 of the public RSA XML, and its one member
            // matches the task's identity.
            string strGroup = "{\"GroupID\":\"g-" + strId + "\",\"Owner\":\"owner@ws6.example\",\"EncryptionKey\":\""
                + B64(rsa.ToXmlString(false)) + "\",\"Members\":[{\"Identity\":\"member@ws6.example\"}]}";
            string strEntity = "{\"EntityURL\":\"https://ws6.example/e1\",\"DomainId\":\"" + Domain + "\",\"Id\":\"e1\",\"Name\":\"E1\"}";
            // Each collab_ element is base64 JSON and the whole XML is base64 again; a null
            // collab_entity is skipped by the XElement constructor.
            string strText = B64(new XElement("task",
                new XElement("collab_file", B64("{\"Path\":\"Shared\\\\report.txt\"}")),
                new XElement("collab_group", B64(strGroup)),
                bEntity ? new XElement("collab_entity", B64(strEntity)) : null,
                new XElement("src_path", strSrc), new XElement("identity", "member@ws6.example")).ToString());
            Directory.CreateDirectory(strQueue);
            File.WriteAllText(Path.Combine(strQueue, strName), strText);
            return strText;
        }

        // Opens a .galvolin as GALVOLINFile documents it: RSA-OAEP wrapped AES key, AES-CBC document.
        static string fnOpen(string strFile)
        {
            XElement x = XElement.Load(strFile);
            XElement xDoc = x.Element("document");
            Assert.Equal("report.txt", (string)xDoc.Attribute("name"));
            using (Aes aes = Aes.Create())
            {
                // The true argument selects OAEP padding to unwrap the AES key held in the user
                // element.
                aes.Key = rsa.Decrypt(Convert.FromBase64String(x.Element("user").Value), true);
                aes.IV = Convert.FromBase64String((string)xDoc.Attribute("iv"));
                byte[] aData = Convert.FromBase64String(xDoc.Value);
                // Aes.Create defaults to CBC with PKCS7 padding, matching the document's iv
                // attribute and base64 body.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(aData, 0, aData.Length));
            }
        }

        void fnRun(Func<bool> cond)
        {
            // Starts the service, waits up to 30 seconds for cond, and stops the service even when
            // the wait fails.
            GALVOLINService svc = TestEnv.StartService();
            try
            {
                Assert.True(TestEnv.WaitFor(cond));
            }
            finally
            {
                svc.fnStopService();
            }
        }

        public void Dispose()
        {
            foreach (string strDir in new[] { Path.Combine(strBase, "workspaces", Domain), Path.Combine(Path.GetTempPath(), "ws6-" + strId) })
            {
                if (Directory.Exists(strDir))
                {
                    Directory.Delete(strDir, true);
                }
            }
            // The recursive search on the strId suffix also removes copies moved into the Failed
            // folder.
            foreach (string strFile in Directory.GetFiles(strQueue, "*" + strId, SearchOption.AllDirectories))
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void Job8_SourceIsSecuredIntoTheWorkspace()
        {
            string strSrc = fnSource("report.txt", "quarterly " + strId);
            string strTask = Path.Combine(strQueue, "ws6-" + strId);
            fnDropTask("ws6-" + strId, strSrc);
            // Waits until the task file is consumed and the workspace file exists.
            fnRun(() => !File.Exists(strTask) && File.Exists(WorkspaceFile));
            Assert.Equal("quarterly " + strId, fnOpen(WorkspaceFile));
            // Both the source and any .galvolin beside it must be removed.
            Assert.False(File.Exists(strSrc));
            Assert.False(File.Exists(strSrc + ".galvolin"));
        }

        [Fact]
        public void FailedTasksGoToFailed()
        {
            string strSrc = fnSource("report.txt", "kept");
            // The source path with ".nope" appended does not exist, so securing fails.
            string strMissing = fnDropTask("ws6-missing-" + strId, strSrc + ".nope");
            string strNoEntity = fnDropTask("ws6-noentity-" + strId, strSrc, false);
            // a file stands where the entity's folder goes, so the add fails after securing
            string strSecured = fnSource("secured.txt", "secured " + strId);
            string strEntityFolder = Path.GetDirectoryName(WorkspaceFile);
            Directory.CreateDirectory(Path.GetDirectoryName(strEntityFolder));
            File.WriteAllText(strEntityFolder, "");
            string strAddFails = fnDropTask("ws6-addfails-" + strId, strSecured);
            string strFailed = Path.Combine(strQueue, "Failed");
            var aTasks = new[] { Tuple.Create("ws6-missing-" + strId, strMissing), Tuple.Create("ws6-noentity-" + strId, strNoEntity), Tuple.Create("ws6-addfails-" + strId, strAddFails) };
            // Waits until all three task files have left the queue folder.
            fnRun(() => Array.TrueForAll(aTasks, t => !File.Exists(Path.Combine(strQueue, t.Item1))));
            foreach (var t in aTasks)
            {
                XElement x = XElement.Load(Path.Combine(strFailed, t.Item1));
                // Each failed file records retries "0" and the original task text unchanged.
                Assert.Equal("0", (string)x.Element("retries"));
                Assert.Equal(t.Item2, (string)x.Element("content"));
            }
            // No entity fails before securing, so the source stays.
            Assert.True(File.Exists(strSrc));
            Assert.False(File.Exists(WorkspaceFile));
            // the secured copy is kept when the add fails
            Assert.Equal("secured " + strId, fnOpen(strSecured + ".galvolin"));
        }

        [Fact]
        public void TasksAreTakenOldestFirst()
        {
            // Same workspace file for both: the one taken last is what the workspace holds.
            fnDropTask("ws6-z-" + strId, fnSource("older.txt", "older"));
            // The 200 ms gap makes the "z" task older although it sorts after the "a" task by
            // name, so name order would give the opposite result.
            Thread.Sleep(200);
            fnDropTask("ws6-a-" + strId, fnSource("newer.txt", "newer"));
            fnRun(() => !File.Exists(Path.Combine(strQueue, "ws6-z-" + strId)) && !File.Exists(Path.Combine(strQueue, "ws6-a-" + strId)));
            Assert.Equal("newer", fnOpen(WorkspaceFile));
        }
    }
}
