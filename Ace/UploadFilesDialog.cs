/*
 * Shows a small dialog where the user picks what to upload: the application and core logs, a
 * screen capture with a service-status dump, or files they choose. Clicking Send builds the file
 * list on the UI thread, resets a SendFiles folder under the run directory, disables Send and
 * starts a background task. That task copies the files into the folder, zips it, resolves the
 * upload URL and posts the zip as multipart form data. The server's JSON reply is passed back to
 * the UI thread with Invoke. There a success closes the dialog and a failure re-enables Send.
 */
using System;
using System.Collections.Generic;
using Solvelin.Ace.UI;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Specialized;
using System.Net;
using Lanralin;
using Lanralin.Web;
using Lanralin.CoreClient;
using System.Text;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The dialog is skinned from the shared MessageBox draw style. The user's choice is held in
    /// the radio buttons and in m_FilesToSend.
    /// </summary>
    public class UploadFilesDialog : MziForm
    {
        private System.ComponentModel.IContainer components;
        private RadioButton m_RadioLog;
        private RadioButton m_RadioFiles;
        private SaveFileDialog saveFileDialog1;
        private Button m_ButtonFile;
        private Button m_ButtonSend;
        private RadioButton m_RadioScreen;

        /// <summary>
        /// Shape of the server's JSON reply. Only a status of exactly "ok" counts as success, and
        /// message is only written to the log.
        /// </summary>
        public class UploadResponseJs
        {
            public string status;
            public string message;
        }

        /// <summary>
        /// Files chosen with the browse button. Each successful pick replaces the whole list, and
        /// it is read only when the files radio is checked.
        /// </summary>
        List<string> m_FilesToSend = new List<string>();

        public UploadFilesDialog()
        {
            InitializeComponent();
            ApplySkin();
        }

        /// <summary>
        /// Styles the form and its direct child controls only, because the loop does not descend
        /// into nested containers.
        /// </summary>
        private void ApplySkin()
        {
            DrawStyle ds = MziGui.Application.GetDrawStyle("MessageBox");
            ApplyDrawStyle(this, ds);
            foreach(Control c in this.Controls)
            {
                ApplyDrawStyle(c, ds);
            }
        }

        private void ApplyDrawStyle(Control c, DrawStyle ds)
        {
            c.ForeColor = ds.ForeColor;
            c.BackColor = ds.BackColor;
            c.Font = ds.Font;
        }


        /// <summary>
        /// Runs on the UI thread. It does the quick checks and the folder reset before handing the
        /// slow copy, zip and upload work to a task.
        /// </summary>
        private void m_ButtonSend_Click(object sender, EventArgs e)
        {
            Logger.WriteVerbose("UploadFilesDialog.ButtonSend clicked");
            string fileType;
            List<string> files = GetFilesToSend(out fileType);
            // An empty list only writes an error to the log, so the user sees no message. This
            // happens when no radio is checked, when no files were picked, or when both captures
            // failed.
            if(files.Count == 0)
            {
                AceLogger.WriteError("No Files to send");
                return;
            }

            Logger.WriteVerbose("UploadFilesDialog have {0} files to send of type {1}", files.Count, fileType);

            // prepare directory for sending the files
            string sendDir = System.IO.Path.Combine(AceFile.Instance.RunDir, "SendFiles");
            // Deleting the folder first clears files left from an earlier send so they do not end
            // up in this zip. If the delete fails, the error is ignored and the old folder is
            // reused.
            if (Directory.Exists(sendDir))
            {
                try
                {
                    Directory.Delete(sendDir, true);
                }
                catch { }
            }
            // After a failed delete the folder still exists and creation is skipped. Only a failed
            // creation aborts, with a message box.
            if (!Directory.Exists(sendDir))
            {
                try
                {
                    Directory.CreateDirectory(sendDir);
                }
                catch
                {
                    AceLogger.WriteError("Failed to create dir {0} for sending files", sendDir);
                    MessageBox.Show("שגיאה בשליחת קבצים - לא ניתן לייצר מחיצת שליחה");
                    return;
                }
            }

            // ATTEMPT UPLOAD using a new task
            m_ButtonSend.Enabled = false;
            // Send is disabled before the task starts so a second click cannot start a parallel
            // upload into the same folder. The failure paths below turn it back on, and success
            // closes the form.
            Task.Factory.StartNew(() =>
            {
                UploadFiles(files, sendDir, fileType);
            });
        }


        /// <summary>
        /// Runs on the background task. Each file is copied under its bare name, overwriting any
        /// file already there, so two sources with the same name become one entry. A failed copy is
        /// logged and skipped, and the remaining files are still copied.
        /// </summary>
        private void UploadFiles(List<string> files, string sendDir, string fileType)
        {
            List<string> newFiles = new List<string>();
            foreach (string fileName in files)
            {
                string newFile = System.IO.Path.Combine(sendDir, System.IO.Path.GetFileName(fileName));
                try
                {
                    System.IO.File.Copy(fileName, newFile, true);
                    newFiles.Add(newFile);
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, string.Format("Failed to copy file {0} to {1}", fileName, newFile));
                }
            }
            Logger.WriteVerbose("UploadFilesDialog copied {0} files to {1}", files.Count, sendDir);

            // The zip is written beside the SendFiles folder, not inside it, so the archive is not
            // swept into itself.
            string zipFile = System.IO.Path.Combine(AceFile.Instance.RunDir, "files2send.zip");

            // The original paths are passed on, not the copies. They are used only for logging and
            // for the count in the result message.
            ZipAndUpload(zipFile, sendDir, files, fileType);
        }

        /// <summary>
        /// Zips the folder recursively, and the null filter includes every file. It then picks the
        /// endpoint: log uploads go to uplog and all other types go to upload.
        /// </summary>
        void ZipAndUpload(string zipFile, string sendDir, List<string> files, string fileType)
        {
            // zip dir contents into zip file
            FastZip zip = new FastZip();
            try
            {
                zip.CreateZip(zipFile, sendDir, true, null);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "UploadFiles CreateZip exception");
                MessageBox.Show("שגיאה בשליחת קבצים - לא ניתן לייצר קובץ אחסון לשליחה");
                m_ButtonSend.Enabled = true;
                return;
            }
            Logger.WriteVerbose("UploadFilesDialog finished creating zip file {0}", zipFile);

            // prepare params for upload
            string downloadsUrl;
            // The token service's "downloads" entry is used if present. Otherwise the URL is
            // derived from the dealer connection in the application options.
            if (!CoreClient.Instance.TokenServices.TryGetValue("downloads", out downloadsUrl))
            {
                AceApplicationOptions ao = MziGui.Application.Options as AceApplicationOptions;
                DealerConnection conn = ao.DealerConnection;
                downloadsUrl = CoreUrlHelper.GetDealerRealUrl(ao.DealerConnection, ao.IISUrl, null, out conn);
            }
            string token = CoreClient.Instance.LoginToken;
            UploadFiles(downloadsUrl, fileType == "log" ? "uplog" : "upload", zipFile, token, files);
        }

        private void UploadFiles(string url, string subUrl, string zipFile, string token, List<string> files)
        {
            // The sub path is joined with a single slash. For example, a base ending in "/dl" with
            // a log upload becomes ".../dl/uplog", and a base ending in "/dl/" gets no second
            // slash.
            if (!url.EndsWith("/"))
                url += "/";
            url += subUrl;
            // The token and the local zip path are sent as plain form fields, written ahead of the
            // file part.
            NameValueCollection queryString = new NameValueCollection();
            queryString.Add("token", token);
            queryString.Add("file", zipFile);
            string response;
            try
            {
                response = UploadFilesToRemoteUrl(url, new string[] { zipFile }, queryString);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                // Any network or file error becomes an error reply string, so OnUploadDone handles
                // both outcomes on a single path.
                response = "{ status=\"error\" , message=\"exception: " + ex.Message + "\" }";
            }
            try
            {
                Action a = () =>
                    {
                        OnUploadDone(response, files);
                    };
                // Invoke blocks this worker until OnUploadDone has run on the UI thread, where its
                // message boxes and Close belong. If Invoke throws, for example after the form is
                // gone, the error is logged and Send is re-enabled.
                this.Invoke(a);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                m_ButtonSend.Enabled = true;
            }
        }


        /// <summary>
        /// Parses the reply with fastJSON. A reply that cannot be parsed becomes an error result
        /// that carries the raw text into the log.
        /// </summary>
        private void OnUploadDone(string response, List<string> files)
        {
            UploadResponseJs res;
            try
            {
                res = fastJSON.json.ToObject<UploadResponseJs>(response);
            }
            catch
            {
                res = new UploadResponseJs { status = "error", message = "failed to parse response: " + response };
            }

            // The noun is singular for zero or one file and plural otherwise. The success text
            // picks its ending by the same count.
            string f = files.Count <= 1 ? "קובץ" : "קבצים";
            // Any status other than "ok", including null, counts as failure and leaves the dialog
            // open for another try.
            if (res.status != "ok")
            {
                AceLogger.WriteError("Failed to Upload file(s) {0} (error={1})", string.Join(", ", files), res.message);
                MessageBox.Show(this, "שגיאה בשליחת ה" + f);
                m_ButtonSend.Enabled = true;
            }
            else
            {
                Logger.WriteInfo("Uploaded file(s) {0} successfully (message={1})", string.Join(", ", files), res.message);
                MessageBox.Show(this, "ה" + f + " נשלח" + (files.Count <= 1 ? " בהצלחה" : "ו"));
                // Closing is reached only on success.
                Close();
            }
        }

        /// <summary>
        /// Upload files and/or form values to a remote url
        /// </summary>
        /// <param name="url"></param>
        /// <param name="files"></param>
        /// <param name="formFields"></param>
        /// <returns></returns>
        private static string UploadFilesToRemoteUrl(string url, string[] files, NameValueCollection formFields = null)
        {
            Logger.WriteInfo(string.Format("Uploading files {0} to url: {1}", string.Join(", ", files), url));
            // The boundary is a run of dashes plus the current tick count in hex, so it differs
            // from call to call.
            string boundary = "----------------------------" +
                            DateTime.Now.Ticks.ToString("x");
            HttpWebRequest httpWebRequest2 = Http.GetHttpWebRequest(url, null);
            httpWebRequest2.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest2.Method = "POST";
            httpWebRequest2.KeepAlive = true;

            // The whole body, including every file, is built in memory because ContentLength must
            // be set before the request stream is opened. Memory use therefore grows with the size
            // of the zip.
            Stream memStream = new System.IO.MemoryStream();

            // boundarybytes opens each file part. trailer, with its two closing dashes, ends the
            // body.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");

            if (formFields != null)
            {
                // Each form field becomes its own part: CRLF, dashes plus the boundary, a
                // disposition header, a blank line, then the value encoded as UTF-8.
                string formDataBoundary = "\r\n--" + boundary +
                            "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

                foreach (string key in formFields.Keys)
                {
                    string formitem = string.Format(formDataBoundary, key, formFields[key]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                }
            }

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
                                    "Content-Type: application/octet-stream\r\n\r\n";
            const int chunkSize = 1024;

            for (int i = 0; i < files.Length; i++)
            {
                memStream.Write(boundarybytes, 0, boundarybytes.Length);
                // Every file part uses the field name "file" and the full local path as its
                // filename.
                string header = string.Format(headerTemplate, "file", files[i]);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

                memStream.Write(headerbytes, 0, headerbytes.Length);

                using (FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[chunkSize];
                    int bytesRead = 0;
                    // Copies the file in chunks of up to 1024 bytes until Read returns 0 at end of
                    // file.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        memStream.Write(buffer, 0, bytesRead);
                }
            }

            memStream.Write(trailer, 0, trailer.Length);

            // The length is measured after the trailer is written so that it covers the whole
            // body.
            httpWebRequest2.ContentLength = memStream.Length;
            using (Stream requestStream = httpWebRequest2.GetRequestStream())
            {
                // The stream is rewound first, because reading from the end position would copy
                // nothing.
                memStream.Position = 0;
                byte[] tempBuffer = new byte[memStream.Length];
                memStream.Read(tempBuffer, 0, tempBuffer.Length);
                memStream.Close();
                requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            }

            using (WebResponse response = httpWebRequest2.GetResponse())
            {
                // The reply body is returned as text for OnUploadDone to parse. A non-success HTTP
                // status makes GetResponse throw, and the caller turns that into an error reply.
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }


        /// <summary>
        /// Maps the checked radio to a type tag and a file list: "log", "scr" or "other". If none
        /// is checked, the tag is null and the list is empty. The tag later selects the upload
        /// endpoint.
        /// </summary>
        List<string> GetFilesToSend(out string ftype)
        {
            List<string> files = new List<string>();
            if (m_RadioLog.Checked)
            {
                ftype = "log";
                // The core log of the current local day is added whether or not it exists, and a
                // missing file is logged and skipped during the copy.
                files.Add(Logger.LogFileName);
                string corePath = AceApplication.GetLocalCorePath();
                // GetLocalCorePath may return null. The core's log of today is looked for in the
                // same directory as the core path.
                if (corePath != null)
                    corePath = Path.GetDirectoryName(corePath);
                if (corePath != null)
                    files.Add(System.IO.Path.Combine(corePath, "core" + DateTime.Now.ToString("_yyyyMMdd") + ".log"));
            }
            else if (m_RadioScreen.Checked)
            {
                // Either capture may return null, and only those that succeed are added.
                ftype = "scr";
                string screenCapFile = CreateScreenCaptureFile();
                if (screenCapFile != null)
                    files.Add(screenCapFile);
                screenCapFile = CreateSystemServicesFile();
                if (screenCapFile != null)
                    files.Add(screenCapFile);
            }
            else if (m_RadioFiles.Checked)
            {
                ftype = "other";
                // The list is copied so the worker's list is separate from the field.
                files = new List<string>(m_FilesToSend);
            }
            else
                ftype = null;
            return files;
        }

        string CreateScreenCaptureFile()
        {
            // The bitmap is sized to the virtual screen, which is the bounding box of all
            // monitors.
            Rectangle bounds = new Rectangle(SystemInformation.VirtualScreen.Left, SystemInformation.VirtualScreen.Top, SystemInformation.VirtualScreen.Width, SystemInformation.VirtualScreen.Height);
            using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(System.Drawing.Point.Empty, System.Drawing.Point.Empty, bounds.Size);
                }
                // Saved as JPEG under a fixed name in the run directory, overwriting the previous
                // capture. The bitmap is disposed once the using block ends.
                string filename = Path.Combine(AceFile.Instance.RunDir, "ScreenCap.jpg");
                try
                {
                    bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return filename;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "UploadFiles failed to save screen capture image " + filename);
                    return null;
                }
            }
        }

        string CreateSystemServicesFile()
        {
            // Takes a snapshot of the service statuses as an array, serializes it with fastJSON
            // and writes it to a fixed-name JSON file.
            LanralinServiceStatus[] ss = LanralinSystemStatus.ServiceStatuses.ToArray();
            string filename = Path.Combine(AceFile.Instance.RunDir, "SysServices.json");
            try
            {
                string jstring = fastJSON.json.stringify(ss);
                System.IO.File.WriteAllText(filename, jstring);
                return filename;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "UploadFiles failed to save system services file " + filename);
                return null;
            }
        }

        /// <summary>
        /// Browsing selects the files radio first. Cancelling keeps an earlier pick, but with no
        /// earlier pick it falls back to the logs radio so Send does not run with an empty list.
        /// </summary>
        private void m_ButtonFile_Click(object sender, EventArgs e)
        {
            m_RadioFiles.Checked = true;
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "All files (*.*)|*.*";
            fd.InitialDirectory = AceFile.Instance.RunDir;
            fd.Title = "בחר קבצים לשליחה";
            fd.RestoreDirectory = true;
            fd.Multiselect = true;
            if (fd.ShowDialog() != DialogResult.OK)
            {
                if (m_FilesToSend.Count == 0)
                    m_RadioLog.Checked = true;
                return;
            }
            // A successful pick replaces the previous selection rather than adding to it.
            m_FilesToSend = new List<string>(fd.FileNames);
        }

        protected override void Dispose(bool disposing)
        {
            // Only designer components are disposed here, and only during an explicit dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: the logs radio starts checked, and the form is right-to-left with a
        /// fixed single border and no minimize or maximize buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_RadioLog = new System.Windows.Forms.RadioButton();
            this.m_RadioFiles = new System.Windows.Forms.RadioButton();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.m_ButtonFile = new System.Windows.Forms.Button();
            this.m_ButtonSend = new System.Windows.Forms.Button();
            this.m_RadioScreen = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // m_RadioLog
            // 
            this.m_RadioLog.Checked = true;
            this.m_RadioLog.Location = new System.Drawing.Point(94, 12);
            this.m_RadioLog.Name = "m_RadioLog";
            this.m_RadioLog.Size = new System.Drawing.Size(81, 18);
            this.m_RadioLog.TabIndex = 0;
            this.m_RadioLog.Text = "שלח לוגים";
            this.m_RadioLog.UseVisualStyleBackColor = true;
            // 
            // m_RadioFiles
            // 
            this.m_RadioFiles.Location = new System.Drawing.Point(49, 60);
            this.m_RadioFiles.Name = "m_RadioFiles";
            this.m_RadioFiles.Size = new System.Drawing.Size(126, 18);
            this.m_RadioFiles.TabIndex = 1;
            this.m_RadioFiles.Text = "בחר קבצים לשליחה";
            this.m_RadioFiles.UseVisualStyleBackColor = true;
            // 
            // m_ButtonFile
            // 
            this.m_ButtonFile.Location = new System.Drawing.Point(18, 57);
            this.m_ButtonFile.Name = "m_ButtonFile";
            this.m_ButtonFile.Size = new System.Drawing.Size(25, 23);
            this.m_ButtonFile.TabIndex = 2;
            this.m_ButtonFile.Text = "...";
            this.m_ButtonFile.UseVisualStyleBackColor = true;
            this.m_ButtonFile.Click += new System.EventHandler(this.m_ButtonFile_Click);
            // 
            // m_ButtonSend
            // 
            this.m_ButtonSend.Location = new System.Drawing.Point(100, 114);
            this.m_ButtonSend.Name = "m_ButtonSend";
            this.m_ButtonSend.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonSend.TabIndex = 3;
            this.m_ButtonSend.Text = "שלח";
            this.m_ButtonSend.UseVisualStyleBackColor = true;
            this.m_ButtonSend.Click += new System.EventHandler(this.m_ButtonSend_Click);
            // 
            // m_RadioScreen
            // 
            this.m_RadioScreen.Location = new System.Drawing.Point(49, 36);
            this.m_RadioScreen.Name = "m_RadioScreen";
            this.m_RadioScreen.Size = new System.Drawing.Size(126, 18);
            this.m_RadioScreen.TabIndex = 4;
            this.m_RadioScreen.Text = "שלח צילום מסך";
            this.m_RadioScreen.UseVisualStyleBackColor = true;
            // 
            // UploadFilesDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(191, 149);
            this.Controls.Add(this.m_RadioScreen);
            this.Controls.Add(this.m_ButtonSend);
            this.Controls.Add(this.m_ButtonFile);
            this.Controls.Add(this.m_RadioFiles);
            this.Controls.Add(this.m_RadioLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UploadFilesDialog";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "שליחת קבצים";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
