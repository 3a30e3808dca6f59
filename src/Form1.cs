/*
 * Runs as a startup launcher. Building the form posts an "auto" entry to a remote log endpoint,
 * and then UpdateSoft decides what to start and ends the process. If NPOI.dll is missing from the
 * working directory, it starts the AutoUpdater executable with a package URL. Otherwise it reads
 * the .NET 4 Release value; inside one range of values it requires D3DCompiler_47.dll before
 * launching the main program, and installs or downloads the kb4019990 package when that file is
 * absent. Errors go through ErrLogPost, and the static fields hold the URLs and file names the
 * methods share.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;


namespace garnovex
{
    public partial class Form1 : Form
    {
        #region bridatra数据
        public static string siteurl = "https://it.ocrsoft.example/";
        /// <summary>
        /// The entry assembly's name is appended inside the parentheses, so each log request
        /// identifies the program that started it.
        /// </summary>
        public static string userAgent
          = "Mozilla/5.0 (Windows NT 10.0; WOW64;" + Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name) + ")";
        public static string Upname = "bridatra_setup_auto.zip";
        public static string ExePath = AppDomain.CurrentDomain.BaseDirectory;
        public static string AutoUpdater = "AutoUpdater.zaltafen.exe";
        public static string UpUrl = "https://soft.ocrsoft.example/dll/";
        public static string setupzip = "ocr_beldarex_setup_auto.zip";
        public static string ocrexe = "bridatra";
        public static string PName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
        public static string NewFile = "kb4019990.msu";
        public static string d3dcompiler47 = "C:/Windows/System32/D3DCompiler_47.dll";
        #endregion
        /// <summary>
        /// UpdateSoft nearly always calls Environment.Exit, so the window normally never appears.
        /// It stays open only when an exception escapes before that exit.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            ErrLogPost("auto");
            UpdateSoft();
        }
        /// <summary>
        /// 系统NET数据查询
        /// </summary>
        /// <returns></returns>
        public static int Get45PlusFromRegistry()
        {
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                }
                else
                {
                    // A missing key or value yields 1. That value falls outside the range tested
                    // in ProcessStartExe, so the main program is started directly.
                    return 1;
                }
            }
        }
        /// <summary>
        /// Passes the Release value through unchanged, so callers compare the raw number.
        /// </summary>
        internal static int CheckFor45PlusVersion(int releaseKey)
        {
            return releaseKey;
        }
        #region POST_LOG
        /// <summary>
        /// 在线记录错误
        /// </summary>
        /// <param name="setups">POST值KEY1</param>
        /// <param name="poststr">POST值KEY2</param>
        public static void ErrLogPost(string setups, string poststr = "")
        {
            string LogUrl = siteurl + "user/pcapp/errlogtxt.php";
            try
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Newlines become spaces so the value stays on one line. Only text longer than
                // 1006 characters is cut, and it is cut to its first 1000.
                poststr = Regex.Replace(poststr, "\n", " ");
                poststr = Regex.Replace(poststr, "\r", " ");
                if (poststr.Length > 1006)
                {
                    poststr = poststr.Substring(0, 1000);
                }
                // The parts are joined into the body as they are, without URL-encoding. For
                // example, setups "auto" with empty poststr sends "auto=ok&value=<version>&v=".
                byte[] bs = Encoding.UTF8.GetBytes(setups + "=ok&value=" + version + "&v=" + poststr);
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(LogUrl);
                // This sets the process-wide connection limit again on every call.
                ServicePointManager.DefaultConnectionLimit = 50;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                req.UserAgent = userAgent;
                req.ContentLength = bs.Length;
                Stream reqStream = req.GetRequestStream();
                reqStream.Write(bs, 0, bs.Length);
                reqStream.Close();
                // Closing the response releases the connection. Waiting for it also makes each log
                // call block until the server answers.
                req.GetResponse().Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region 补丁下载
        /// <summary>
        /// 补丁下载
        /// </summary>
        public void UpdateSoft()
        {
            try
            {
                //下载必备文件
                if (File.Exists("NPOI.dll"))
                {
                    ProcessStartExe();
                }
                else
                {
                    string name = "温馨提示";
                    string text = "程序即将下载最新的初始依赖组件。";
                    DialogResult result = MessageBox.Show(text, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (result == DialogResult.OK)
                    {
                        // The updater gets three space-separated arguments: "null", the full
                        // package URL, and "true".
                        string args = "null " + UpUrl + Upname + " " + "true";
                        Process.Start(AutoUpdater, args);
                    }
                }
                // The process exits here whether or not ProcessStartExe succeeded, since that
                // method catches its own exceptions.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
        }
        #endregion
        #region 下载DLL
        /// <summary>
        /// 下载DLL
        /// </summary>
        /// <param name="urlfile"></param>
        /// <param name="Bloot"></param>
        public static void DownloadDll(string urlfile, string Bloot)
        {
            try
            {
                string name = "温馨提示";
                string text = "缺少程序必须的组件，点击确定将下载。";
                DialogResult result = MessageBox.Show(text, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result == DialogResult.OK)
                {
                    // Same argument shape as in UpdateSoft, with the caller's file path appended
                    // to UpUrl and Bloot as the third argument.
                    string args = "null " + UpUrl + urlfile + " " + Bloot;
                    Process.Start(AutoUpdater, args);
                }
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
            // Placed outside the try, so the process ends even if the dialog or Process.Start
            // failed.
            Environment.Exit(0);
        }
        #endregion
        #region D3DCompiler_47.dll测试
        /// <summary>
        /// 检查8.1文件版本，不同版本执行不同补丁。
        /// </summary>
        /// <returns></returns>
        private void ProcessStartExe()
        {
            try
            {
                int key = Get45PlusFromRegistry();
                // Both comparisons are exclusive. For example, 380001 through 459999 take the
                // D3DCompiler check, and the fallback value 1 goes straight to OpenOcrExe.
                if (key > 380000 & key < 460000)
                {
                    if (File.Exists(d3dcompiler47))
                    {
                        OpenOcrExe();
                    }
                    else
                    {
                        // NewFile is a relative name, so an installer package already present in
                        // the working directory is used instead of a download.
                        if (File.Exists(NewFile))
                        {
                            // The form is hidden before the dialog so that only the prompt is
                            // visible.
                            this.Hide();
                            string name = "温馨提示";
                            string text = "您的系统缺少D3DCompiler_47.dll，请点击“确定”,安装补丁。";
                            DialogResult result = MessageBox.Show(text, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            if (result == DialogResult.OK)
                            {
                                SetupKb4019990();
                                Environment.Exit(0);
                            }

                        }
                        else
                        {
                            // DownloadDll exits the process itself, so control does not come back
                            // here normally.
                            DownloadDll(GetKb4019990Url(), "true");
                            Environment.Exit(0);
                        }
                    }
                }
                else
                {
                    OpenOcrExe();
                }
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
        }

        /// <summary>
        /// 安装补丁kb4019990
        /// </summary>
        private void SetupKb4019990()
        {
            try
            {
                //安装强行检测D3DCompiler_47.dll文件
                if (File.Exists(d3dcompiler47))
                {
                    OpenOcrExe();
                }
                else
                {
                    // Passes the .msu file name to Process.Start and then returns. The caller
                    // exits without waiting for the installation.
                    Process.Start(NewFile);
                }
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
        }
        /// <summary>
        /// 打开主程序
        /// </summary>
        public void OpenOcrExe()
        {
            try
            {
                // The 64-bit build "bridatra_x64.exe" is chosen by the operating system's bitness,
                // not by this process's bitness.
                if (Environment.Is64BitOperatingSystem)
                {
                    // On success both branches exit right away. A start failure is logged, and the
                    // method then returns to its caller.
                    Process.Start(ocrexe + "_x64.exe");
                    Environment.Exit(0);
                }
                else
                {
                    Process.Start(ocrexe + ".exe");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
        }
        /// <summary>
        /// 获取系统版本，例如6.1
        /// </summary>
        /// <returns></returns>
        public static double GetWinVer()
        {
            double winVer = 1;
            try
            {
                int Major = Environment.OSVersion.Version.Major;
                int Minor = Environment.OSVersion.Version.Minor;
                // Invariant culture makes "6.1" parse with a dot decimal separator on every
                // locale. On failure the default 1 is returned.
                winVer = double.Parse(Major + "." + Minor, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
            return winVer;
        }

        /// <summary>
        /// 返回补丁,//KB4019990补丁
        /// </summary>
        /// <returns></returns>
        public static string GetKb4019990Url()
        {
            double winVer = GetWinVer();
            string Vlink = "";
            string Clink = "kb4019990/";
            try
            {
                // Exact equality works because the parsed "6.1" and the literal 6.1 are the same
                // double. Any other version, such as 10.0, adds no folder.
                if (winVer == 6.1)
                {
                    Clink += "win7/";
                }
                else if (winVer > 6.1 & winVer < 7)
                {
                    Clink += "win8/";
                }
                // For example, version 6.3 on a 64-bit OS gives
                // "kb4019990/win8/x64/kb4019990.msu". DownloadDll then prefixes this with UpUrl.
                if (Environment.Is64BitOperatingSystem)
                {
                    Vlink = Clink + "x64/" + NewFile;
                }
                else
                {
                    Vlink = Clink + "x86/" + NewFile;
                }
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
            return Vlink;
        }
        #endregion
        #region 记录LOG
        /// <summary>
        /// 记录LOG文件
        /// </summary>
        /// <param name="strLog"></param>
        /// <returns></returns>
        public static void WriteLogTest(string strLog)
        {
            // Text under 3 characters is ignored. A null argument throws here, outside the try,
            // and reaches the caller.
            if (strLog.Length < 3)
            {
                return;
            }

            try
            {
                if (strLog.Contains("User."))
                {
                    // The dot is a regex wildcard, so "User" followed by any one character is
                    // removed, not only "User.".
                    strLog = Regex.Replace(strLog, "User.", "");
                }
                // Log lines go into one folder per month, named yyyyMM, and one file per day,
                // named log plus the day number.
                string path = @"c:\templog\" + DateTime.Now.ToString("yyyyMM");
                string filename = @"log" + DateTime.Now.ToString("dd") + @".log";
                filename = path + @"\" + filename;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(@"c:\templog\");
                    Directory.CreateDirectory(path);
                }
                // Only the text before the first newline is written. The replacements that follow
                // remove any carriage returns left in it.
                string[] strArray = Regex.Split(strLog, @"\n");
                string str = strArray[0];
                str = str.Replace("\n", " ");
                str = str.Replace("\r", " ");
                str = str.Replace("\r\n", " ");
                str = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---" + str;
                WriteText(filename, str);
            }
            catch (Exception ex)
            {
                ErrLogPost(PName, ex.ToString());
            }
        }
        /// <summary>
        /// Adds the line in UTF-8 to an existing file or creates a new file. Any failure is
        /// silently ignored.
        /// </summary>
        public static void WriteText(string sFileName, string str)
        {
            try
            {
                FileStream fs;
                if (File.Exists(sFileName))
                {
                    fs = new FileStream(sFileName, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    fs = new FileStream(sFileName, FileMode.Create, FileAccess.Write);
                }
                //实例化StreamWriter类 写入流
                StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                //开始写入
                sw.WriteLine(str);
                //清空缓冲区
                sw.Close();
                //关闭流
                fs.Close();
            }
            catch
            {
                return;
            }
        }
        #endregion
    }
}
