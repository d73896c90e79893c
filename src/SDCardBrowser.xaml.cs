/*
 * Browses and manages a device's storage over FTP. It lists a remote folder, shows its entries in
 * a list view, and downloads or deletes the selected entry. Every listing passes through
 * GetFilesDetailList and ParseFileName, which turn Unix-style LIST lines into names, while
 * RootPath holds the folder being shown. Download and Delete first count the regular files below
 * the selection, then open a modal progress window. A worker thread then does the work, bumps a
 * counter per file and closes the window when the count reaches the total; closing the window
 * early sets a flag that makes the remaining recursive calls return at once.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading;
using Newtonsoft.Json;

namespace DigitalTools
{
    public partial class SDCardBrowser : Window
    {
        private string ftpServerIP;
        /// <summary>
        /// Both credentials are sent with every FTP request.
        /// </summary>
        private string ftpUserID = "ftpuser";
        private string ftpPassword = "<ftp-password>";
        /// <summary>
        /// Remote folder being shown: empty at the top level, otherwise a "/"-prefixed path such as
        /// "/DCIM/photos". Entries are addressed as RootPath + "/" + name.
        /// </summary>
        private string RootPath = "";
        /// <summary>
        /// Shared by GetFileSize and DownloadFile. DownloadFile calls GetFileSize after it gets its
        /// own response, so the field ends up holding the size request.
        /// </summary>
        private FtpWebRequest reqFTP;

        /// <summary>
        /// Progress window of the running download or delete. It is created on the UI thread before
        /// the worker starts and is updated and closed from the worker.
        /// </summary>
        private ProgressBar Progress;
        /// <summary>
        /// DownloadTotal is the number of regular files expected and DownloadCnt the number written
        /// so far; DownloadFile closes the window when they become equal.
        /// </summary>
        private int DownloadTotal = 0;
        private int DownloadCnt = 0;
        /// <summary>
        /// Set by the UI thread when the progress window closes while the worker still runs; each
        /// DownloadFile and DownloadDir call checks it first.
        /// </summary>
        private bool DownloadEnd = false;

        private Thread DownloadThread;

        /// <summary>
        /// Same roles as the download counters, for DeleteFile.
        /// </summary>
        private int DeleteTotal = 0;
        private int DeleteCnt = 0;
        private bool DeleteEnd = false;

        private Thread DeleteThread;
        /// <summary>
        /// One row of the list view. FileType is 0 for a listing line starting with 'd' and 1 for
        /// anything else. CompleteName is the text after the eighth field gap, and FileName is its
        /// last "/" segment.
        /// </summary>
        public class FileMember
        {
            public int FileType;
            public string CompleteName;
            public string FileName;
            public string FileNameForListView
            {
                // The binding reads this instead of FileName, so a missing name shows as an empty
                // cell; the setter discards any value.
                get {
                    if (FileName == null)
                        return "";
                    return FileName;
                }
                set { }
            }
        }
        /// <summary>
        /// Rows behind FileListView. FileListView.SelectedIndex indexes straight into this list, so
        /// the list must match what the view shows.
        /// </summary>
        List<FileMember> gFileList = new List<FileMember>();
        /// <summary>
        /// Lists the top-level remote folder at once, so a failed listing shows its warning before
        /// the window appears and leaves the list empty.
        /// </summary>
        public SDCardBrowser(MySession TcpClient, string ServerIP)
        {
            InitializeComponent();
            ftpServerIP = "ftp://" + ServerIP;
            string[] fileDetails = GetFilesDetailList(ftpServerIP);
            ShowFileList(fileDetails);
        }

        /// <summary>
        /// Walks the line counting gaps between fields. After the eighth gap the rest of the line
        /// is the name, kept whole even if it contains spaces. For a line of permissions, link
        /// count, owner, group, size, month, day and time followed by "photos", the eighth gap sits
        /// just before "photos".
        /// </summary>
        private string ParseFileName(string DetailInfo)
        {
            string FileName = null;
            char[] charactersArray = DetailInfo.ToArray();
            int SpaceCount = 0;
            int PreSpace = 0;
            for(int i = 0;i< charactersArray.Length;i++)
            {
                if(charactersArray[i].Equals(' '))
                {
                    // A space starts a new gap only when the character before it is not a space,
                    // so padding runs count once; PreSpace is the index of the last space seen.
                    if (i - PreSpace > 1)
                    {
                        SpaceCount++;
                        PreSpace = i;
                        if (SpaceCount == 8)
                        {
                            char[] FileNameArray = new char[charactersArray.Length - i - 1];
                            Array.Copy(charactersArray, i + 1, FileNameArray, 0, (charactersArray.Length - i - 1));
                            FileName = new string(FileNameArray);
                            break;
                        }

                    }
                    else
                    {
                        PreSpace = i;
                    }
                }
                
            }
            // Null when the line has fewer than eight gaps, such as a "total" line; callers skip
            // such lines.
            return FileName;
        }

        private void ShowFileList(string[] FileList)
        {
            // The list is rebuilt from scratch, so a failed or empty listing leaves the view
            // empty.
            gFileList.Clear();
            if (FileList == null)
            {
                // ItemsSource is set to null first because gFileList is the same List instance
                // every time and raises no change notifications. Rebinding is what makes the view
                // show the new rows.
                FileListView.ItemsSource = null;
                FileListView.ItemsSource = gFileList;
            }
            else
            {
                for (int i = 0; i < FileList.Length; i++)
                {
                    FileMember Member = new FileMember();
                    // The first character of a LIST line is the entry type. Only 'd' counts as a
                    // folder, so links and other types are shown and handled as files.
                    if (FileList[i].First().Equals('d'))
                        Member.FileType = 0;
                    else
                        Member.FileType = 1;
                    Member.CompleteName = ParseFileName(FileList[i]);
                    // 不足九项的行（如 total 行）没有文件名
                    if (Member.CompleteName == null)
                        continue;
                    // The name may contain "/"; the display name is the part after the last one.
                    string[] FileName = Member.CompleteName.Split('/');
                    Member.FileName = FileName.Last();
                    gFileList.Add(Member);

                }
                FileListView.ItemsSource = null;
                FileListView.ItemsSource = gFileList;

            }
        }
        /// <summary>
        /// Sends LIST (ListDirectoryDetails) and returns one string per line. An empty listing
        /// returns null, the same as a failure, though only a failure shows a warning. DeleteFolder
        /// relies on this null to know that a folder is empty.
        /// </summary>
        public string[] GetFilesDetailList(string ftpURI)
        {
            WebResponse response = null;
            try
            {
                StringBuilder result = new StringBuilder();
                string[] downloadFiles = null;
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(ftpURI));
                request.Credentials = new NetworkCredential(ftpUserID, ftpPassword);

                request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                request.KeepAlive = false;
                // Active mode: the server opens the data connection back to this machine.
                request.UsePassive = false;
                response = request.GetResponse();
                // Decoded as UTF-8, so non-ASCII file names come through.
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

                string line = reader.ReadLine();
                while (line != null)
                {
                    result.Append(line);
                    result.Append("\n");
                    line = reader.ReadLine();
                }

                if (result.Length > 0)
                {
                    // Drops the trailing newline so Split gives no empty last element: "a\nb\n"
                    // becomes ["a", "b"].
                    result.Remove(result.ToString().LastIndexOf("\n"), 1);
                    downloadFiles = result.ToString().Split('\n');
                }
                reader.Close();
                response.Close();
                return downloadFiles;

            }
            catch (Exception ex)
            {
                if (response != null)
                    response.Close();
                // The warning is shown on whichever thread called this, including the download and
                // delete workers.
                MessageBox.Show("Get list fail" + ex.Message, "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
                return null;
            }
        }
        /// <summary>
        /// Asks for the size (SIZE) of a path relative to the server root. On failure it warns and
        /// returns 0, which DownloadFile treats as "size unknown".
        /// </summary>
        public long GetFileSize(string filename)
        {
            long fileSize = 0;
            try
            {
                string URI = ftpServerIP + "/" + filename;
                reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(URI));
                reqFTP.UseBinary = true;
                reqFTP.Credentials = new NetworkCredential(ftpUserID, ftpPassword);
                reqFTP.Method = WebRequestMethods.Ftp.GetFileSize;
                reqFTP.KeepAlive = false;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                fileSize = response.ContentLength;
                response.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Get size fail" + ex.Message, "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
            }
            return fileSize;
        }

        /// <summary>
        /// Downloads one remote file, given by its path from the server root, into filePath under
        /// its last path segment, replacing any local file of that name. Returns false without
        /// contacting the server when cancelled, or when the local path resolves outside filePath.
        /// On success it advances DownloadCnt and closes the progress window once every expected
        /// file is written.
        /// </summary>
        public bool DownloadFile(string filePath, string fileName)
        {
            if (DownloadEnd)
                return false;
            FtpWebResponse response = null;
            FileStream outputStream = null;
            try
            {
                string onlyFileName = Path.GetFileName(fileName);
                string newFileName = filePath + "\\" + onlyFileName;
                if (!IsInsideFolder(filePath, newFileName))
                    return false;
                string URI = ftpServerIP + "/" + fileName;
                // No Method is set, so the request uses FtpWebRequest's default, a file download.
                reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(URI));
                reqFTP.UseBinary = true;
                reqFTP.Credentials = new NetworkCredential(ftpUserID, ftpPassword);
                reqFTP.KeepAlive = false;
                response = (FtpWebResponse)reqFTP.GetResponse();
                // The size comes from a second request, made while the download response is still
                // open.
                long fileTotalSize = GetFileSize(fileName);
                Stream responseStream = response.GetResponseStream();
                int bufferSize = 2048;
                int readCount;
                int ReadSize = 0;
                byte[] buffer = new byte[bufferSize];

                readCount = responseStream.Read(buffer, 0, bufferSize);
                // The local file is created only after the first read succeeds, so a transfer that
                // fails at once leaves no empty file behind.
                outputStream = new FileStream(newFileName, FileMode.Create);
                while (readCount > 0)
                {
                    outputStream.Write(buffer, 0, readCount);
                    readCount = responseStream.Read(buffer, 0, bufferSize);
                    ReadSize++;
                    // Progress is estimated in whole buffers. For a 10000-byte file, after the
                    // second read ReadSize is 1 and value is 2048/10000 ≈ 0.20, shown as 20. A
                    // final partial buffer still counts as a full 2048.
                    float value = ReadSize * (float)bufferSize / fileTotalSize;
                    // 取不到大小时不更新进度
                    if (fileTotalSize > 0)
                        Progress.SetProgressBarValue((int)(value * 100));

                }
                responseStream.Close();
                outputStream.Close();
                response.Close();
                // Counted only on success, so a failed file keeps DownloadCnt below DownloadTotal
                // and leaves the window for DownloadBegin to close.
                DownloadCnt++;
                if (Progress != null)
                {
                    Progress.SetProgressBarInfo(DownloadCnt.ToString() + "/" + DownloadTotal.ToString());
                }
                if (DownloadCnt == DownloadTotal)
                    Progress.ProgressBarClose();
                return true;
            }
            catch (Exception ex)
            {
                if (outputStream != null)
                    outputStream.Close();
                if (response != null)
                    response.Close();
                // A failed file inside a folder download warns but does not stop the other files.
                MessageBox.Show("Download fail " + fileName + " " + ex.Message, "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
                return false;
            }
        }

        /// <summary>
        /// Recreates the remote folder fileName under filePath and downloads its contents
        /// depth-first. Subfolders recurse with the same filePath, and files go into filePath +
        /// "//" + fileName. Because fileName is the whole remote path, the local tree repeats every
        /// folder from the server root down, not only the selected one. Only 'd' and '-' lines are
        /// followed. Returns true even when some children fail, and false on cancellation, an
        /// outside path or an exception, without a message.
        /// </summary>
        public bool DownloadDir(string filePath, string fileName)
        {
            if (DownloadEnd)
                return false;
            try
            {
                string localDir = filePath + "//" + fileName;
                if (!IsInsideFolder(filePath, localDir))
                    return false;
                // Created before listing, so an empty remote folder still appears locally.
                Directory.CreateDirectory(localDir);
                string URI = ftpServerIP + "/" + fileName;
                string[] FileList = GetFilesDetailList(URI);
                if (FileList != null)
                {
                    for (int i = 0; i < FileList.Length; i++)
                    {
                        string FileName = ParseFileName(FileList[i]);
                        if (FileName != null)
                        {
                            if (FileList[i].ElementAt(0) == 'd')
                                DownloadDir(filePath, fileName + "/" + FileName);
                            else if (FileList[i].ElementAt(0) == '-')
                                DownloadFile(filePath + "//" + fileName, fileName + "/" + FileName);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before the
        /// case-insensitive prefix test. This resolves ".." segments and stops a sibling from
        /// passing: "C:\Data2\" does not start with "C:\Data\". A path equal to the base counts as
        /// inside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes one remote file (DELE) and reads and discards the reply body. Failures return
        /// false silently. Cancellation returns false before any request is made, which also stops
        /// DeleteFolder through its Deleted check.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            if (DeleteEnd)
                return false;
            try
            {
                string URI = ftpServerIP + "/" + fileName;
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(URI));
                reqFTP.Credentials = new NetworkCredential(ftpUserID, ftpPassword);
                reqFTP.KeepAlive = false;
                reqFTP.Method = WebRequestMethods.Ftp.DeleteFile;

                string result = String.Empty;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                Stream datastream = response.GetResponseStream();
                StreamReader sr = new StreamReader(datastream);
                result = sr.ReadToEnd();
                sr.Close();
                datastream.Close();
                response.Close();
                DeleteCnt++;
                if (Progress != null)
                {
                    Progress.SetProgressBarInfo(DeleteCnt.ToString() + "/" + DeleteTotal.ToString());
                }
                if (DeleteCnt == DeleteTotal)
                    Progress.ProgressBarClose();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Empties a folder depth-first, then removes it. A non-null listing means entries exist.
        /// They are deleted and, if all succeed, the method calls itself on the same folder; that
        /// listing comes back null once the folder is empty, so the second call sends RMD. A null
        /// listing, whether from an empty folder or a failed LIST, goes straight to RMD. The second
        /// call's result is ignored.
        /// </summary>
        public bool DeleteFolder(string folderName)
        {
            if (DeleteEnd)
                return false;
            try
            {
                string desFolder = ftpServerIP + "/" + folderName;
                string[] FileList = GetFilesDetailList(desFolder);
                if (FileList != null)
                {
                    bool Deleted = true;
                    for (int i = 0; i < FileList.Length; i++)
                    {
                        string FileName = ParseFileName(FileList[i]);
                        if (FileName != null)
                        {
                            if (FileList[i].ElementAt(0) == 'd')
                                Deleted &= DeleteFolder(folderName + "/" + FileName);
                            else if (FileList[i].ElementAt(0) == '-')
                                Deleted &= DeleteFile(folderName + "/" + FileName);
                        }
                    }
                    // 有删不掉的内容时文件夹不会变空，不再重新列出，否则会无限递归
                    if (!Deleted)
                        return false;
                    DeleteFolder(folderName);
                }
                else
                {
                    FtpWebRequest reqFtp = (FtpWebRequest)WebRequest.Create(new Uri(desFolder));
                    reqFtp.Credentials = new NetworkCredential(ftpUserID, ftpPassword);
                    reqFtp.KeepAlive = false;
                    reqFtp.Method = WebRequestMethods.Ftp.RemoveDirectory;
                    string result = String.Empty;
                    FtpWebResponse response = (FtpWebResponse)reqFtp.GetResponse();
                    Stream datastream = response.GetResponseStream();
                    StreamReader sr = new StreamReader(datastream);
                    result = sr.ReadToEnd();
                    sr.Close();
                    datastream.Close();
                    response.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        public int GetDirFileCount(string Path)
        {
            int cnt = 0;
            string[] FileList = GetFilesDetailList(ftpServerIP + Path);
            if (FileList == null)
                return 0;
            for (int i = 0; i < FileList.Length; i++)
            {
                if (FileList[i].ElementAt(0) == '-')
                {
                    cnt++;
                }
                else if (FileList[i].ElementAt(0) == 'd')
                {
                    string FileName = ParseFileName(FileList[i]);
                    cnt += GetDirFileCount(Path + "/" + FileName);
                }
            }
            return cnt;
        }
        /// <summary>
        /// Runs the download on a new foreground thread, which reads gFileList[Index] itself, so
        /// the list must stay unchanged while it runs.
        /// </summary>
        private void DownloadBegin(int Index, string Path)
        {
            DownloadThread = new Thread(() => {
                if (gFileList[Index].FileType == 1)
                    DownloadFile(Path, RootPath + "/" + gFileList[Index].CompleteName);
                else
                    DownloadDir(Path, RootPath + "/" + gFileList[Index].CompleteName);
                // 空文件夹（总数为 0）或有文件失败时不会在计数到总数时关闭，结束时在这里关闭进度窗口
                if ((DownloadTotal == 0 || DownloadCnt != DownloadTotal) && !DownloadEnd)
                    Progress.ProgressBarClose(); });
            DownloadThread.Start();
        }
        /// <summary>
        /// Delete counterpart of DownloadBegin, with the same closing rule.
        /// </summary>
        private void DeleteBegin(int Index)
        {
            DeleteThread = new Thread(() => {
                if (gFileList[Index].FileType == 1)
                    DeleteFile(RootPath + "/" + gFileList[Index].CompleteName);
                else
                    DeleteFolder(RootPath + "/" + gFileList[Index].CompleteName);
                // 空文件夹（总数为 0）或有文件删除失败时不会在计数到总数时关闭，结束时在这里关闭进度窗口
                if ((DeleteTotal == 0 || DeleteCnt != DeleteTotal) && !DeleteEnd)
                    Progress.ProgressBarClose();
            });
            DeleteThread.Start();
        }
        /// <summary>
        /// A folder is listed first and then appended to RootPath; double-clicking a file row does
        /// nothing.
        /// </summary>
        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int Index = FileListView.SelectedIndex;
            if (Index == -1)
                return;
            if (gFileList[Index].FileType == 0)
            {
                string[] childfileDetails = GetFilesDetailList(ftpServerIP + "/" + RootPath + "/" + gFileList[Index].CompleteName);
                RootPath = RootPath + "/" + gFileList[Index].CompleteName;
                RootPath_Label.Content = RootPath;
                ShowFileList(childfileDetails);
            }
        }

        /// <summary>
        /// Goes up one level by cutting RootPath at its last "/". "/DCIM/photos" splits into three
        /// parts and becomes "/DCIM", and "/DCIM" becomes "". At the top, "" splits into one part
        /// and stays "", which just re-lists the root.
        /// </summary>
        private void Return_Button_Click(object sender, RoutedEventArgs e)
        {
            string[] RootAllPath = RootPath.Split('/');
            if (RootAllPath.Length == 0)
                return;
            string PreFolder;
            if (RootAllPath.Length > 1)
                PreFolder = RootPath.Substring(0, RootPath.LastIndexOf('/'));
            else
                PreFolder = "";
            string[] PreFileDetails = GetFilesDetailList(ftpServerIP + "/" + PreFolder);
            RootPath = PreFolder;
            RootPath_Label.Content = RootPath;
            ShowFileList(PreFileDetails);

        }

        /// <summary>
        /// The counters, the total and Progress must all be set before DownloadBegin, because the
        /// worker reads them at once. ShowDialog blocks until the worker or the user closes the
        /// window.
        /// </summary>
        private void Download_Button_Click(object sender, RoutedEventArgs e)
        {
            int Index = FileListView.SelectedIndex;
            if (Index == -1)
                return;
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                DownloadCnt = 0;
                if (gFileList[Index].FileType == 1)
                    DownloadTotal = 1;
                else
                    DownloadTotal = GetDirFileCount(RootPath + "/" + gFileList[Index].CompleteName);
                Progress = new ProgressBar();
                Progress.SetTitle("Downloading");
                Progress.SetProgressBarValue(0);
                Progress.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Progress.SetProgressBarInfo(DownloadCnt.ToString() + "/" + DownloadTotal.ToString());
                DownloadEnd = false;
                DownloadBegin(Index, folderBrowserDialog.SelectedPath);
                Progress.ShowDialog();

                // A live thread means the user closed the window early. The flag makes the next
                // DownloadFile or DownloadDir call return at once, and the sleep gives the worker
                // 300 ms to see it; a file already transferring runs to its end.
                if (DownloadThread.IsAlive)
                {
                    DownloadEnd = true;
                    Thread.Sleep(300);
                }
            }

        }

        /// <summary>
        /// Deletes the selection without confirmation, using the same count, progress and worker
        /// sequence as Download_Button_Click.
        /// </summary>
        private void Delete_Button_Click(object sender, RoutedEventArgs e)
        {
            int Index = FileListView.SelectedIndex;
            if (Index == -1)
                return;

            DeleteCnt = 0;
            if (gFileList[Index].FileType == 1)
                DeleteTotal = 1;
            else
                DeleteTotal = GetDirFileCount(RootPath + "/" + gFileList[Index].CompleteName);
            Progress = new ProgressBar();
            Progress.SetTitle("Delete");
            Progress.SetProgressBarValue(0);
            Progress.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Progress.SetProgressBarInfo(DeleteCnt.ToString() + "/" + DeleteTotal.ToString());
            DeleteEnd = false;
            DeleteBegin(Index);

            Progress.ShowDialog();

            if (DeleteThread.IsAlive)
            {
                DeleteEnd = true;
                Thread.Sleep(300);
            }
            // The current folder is re-listed afterwards so deleted rows disappear, even after a
            // cancelled or partly failed delete.
            string[] fileDetails = GetFilesDetailList(ftpServerIP + "/" + RootPath);
            RootPath_Label.Content = RootPath;
            ShowFileList(fileDetails);
        }
    }
}
