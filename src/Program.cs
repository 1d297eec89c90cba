/*
 * Acts as the handler for a custom "v2c" URL scheme. It also does the first-run setup that makes
 * Windows and the installed browsers hand such URLs to it. Run with no arguments, Main registers
 * the scheme in the registry and edits each listed browser's settings file so the scheme opens
 * without a prompt. Run with a URL argument, it first checks that no "vconf" process is running.
 * It then compares its own version with the one the server reports and, if they match, turns the
 * URL's fields into two XML commands for the shared ClientUpdator. Failures are written to the
 * Windows event log through WriteEventLogEntry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using System.IO;
using System.Security;

namespace v2c
{
    class Program
    {

        /// <summary>
        /// One updater instance shared for the whole run; Main sends it the parameter command and
        /// then the Connect command, in that order.
        /// </summary>
        private static ConfAUpdate.ClientUpdator clientUpdator = new ConfAUpdate.ClientUpdator();

        /// <summary>
        /// Reports whether HKCU\Software\Classes\v2c exists: a null key gives false, and so does
        /// any exception while opening it.
        /// </summary>
        static private bool IsRegistered()
        {
            try
            {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser;

                rk = rk.OpenSubKey("Software\\Classes\\v2c");

                if (rk != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the registry entries that map the v2c scheme to this executable; any exception is
        /// logged and swallowed, so entries written before the failure stay in place.
        /// </summary>
        static private void SetRegistry()
        {
            try
            {
                // Builds the open command, e.g. a base directory of C:\App\ gives "C:\App\v2c.exe"
                // "%1", so the clicked URL arrives as args[0].
                var cmd = string.Format("\"{0}{1}\" \"%1\"", AppDomain.CurrentDomain.BaseDirectory, "v2c.exe");

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\v2c", string.Empty, @"URL:Sample Video URL Protocol Handler", Microsoft.Win32.RegistryValueKind.String);
                // An empty "URL Protocol" value is what marks a Classes key as a URL scheme
                // handler to Windows.
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\v2c", "URL Protocol", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\v2c\\shell\\open\\command", string.Empty, cmd, Microsoft.Win32.RegistryValueKind.String);
                // Sets WarnOnOpen to 0 for v2c under the Internet Explorer ProtocolExecute key.
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\ProtocolExecute\v2c", "WarnOnOpen", "0", Microsoft.Win32.RegistryValueKind.DWord);

                // Version 6.2.9200 is the threshold; only systems at or above it also get the
                // HKEY_LOCAL_MACHINE entries below.
                Version win8vers = new Version(6, 2, 9200, 0);

                //win8 이상 HKEY_LOCAL_MACHINE 설정
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= win8vers)
                {
                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\v2c", string.Empty, @"URL:Sample Video URL Protocol Handler", Microsoft.Win32.RegistryValueKind.String);
                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\v2c\\shell\\open\\command", string.Empty, cmd, Microsoft.Win32.RegistryValueKind.String);
                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\v2c\\Capabilities\\URLAssociations", "v2c", "v2c", Microsoft.Win32.RegistryValueKind.String);
                    // Points RegisteredApplications at the Capabilities key written just above,
                    // which lists v2c under URLAssociations.
                    Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\RegisteredApplications", "v2c", @"SOFTWARE\v2c\Capabilities", Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                WriteEventLogEntry("SetRegistry" + ex.ToString(), EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Reads the package list from ChromiumInfo.xml, resolved against the current working
        /// directory. For each package it edits that browser's settings JSON so the v2c scheme
        /// opens without asking. Parse or I/O exceptions are not caught here and reach Main's outer
        /// catch.
        /// </summary>
        static private void SetLocalState()
        {

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load("ChromiumInfo.xml");

            XmlNodeList xList = xDoc.GetElementsByTagName("Package");
            foreach (XmlNode node in xList)
            {
                // Each Package element must have name, location and path children; a missing one
                // makes the indexer return null and the InnerText access throw.
                string pkgName = node["name"].InnerText;
                string pkgLocation = node["location"].InnerText;
                string pkgPath = node["path"].InnerText;
                string localPath = "";

                // Only the exact value "Roaming" selects the roaming AppData folder; anything
                // else, including empty, selects local AppData.
                if (pkgLocation == "Roaming")
                    localPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                else
                    localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                if (pkgName == "Mozila")
                {
                    // pkgPath is appended with no separator, so it must begin with a backslash,
                    // e.g. "\Foo" under local AppData.
                    DirectoryInfo di = new DirectoryInfo(localPath + pkgPath); 
                    string handlerPath = "";
                    if (di.Exists)
                    {
                        // Only the first top-level folder ending in ".default" is used; if none is
                        // found, handlerPath stays empty and the file checked becomes
                        // "\handlers.json".
                        DirectoryInfo[] profiles = di.GetDirectories("*.default", SearchOption.TopDirectoryOnly);
                        if (profiles.Length > 0)
                            handlerPath = profiles[0].FullName;
                    }

                    string handlerFilePath = handlerPath + "\\handlers.json";
                    FileInfo fi = new FileInfo(handlerFilePath);

                    if (fi.Exists)
                    {
                        string json = File.ReadAllText(handlerFilePath);
                        Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(json);

                        Newtonsoft.Json.Linq.JObject schemeObj = (Newtonsoft.Json.Linq.JObject)obj["schemes"];

                        // Ensures schemes.v2c.action equals 4, creating the v2c object or the
                        // action property as needed.
                        if (schemeObj["v2c"] == null)
                        {
                            schemeObj.Add(new Newtonsoft.Json.Linq.JProperty("v2c", new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("action", 4))));
                        }
                        else
                        {
                            Newtonsoft.Json.Linq.JObject v2cObj = (Newtonsoft.Json.Linq.JObject)schemeObj["v2c"];

                            if (v2cObj["action"] == null)
                            {
                                v2cObj.Add("action", 4);
                            }
                            else
                            {
                                // Remove then Add replaces the value and also moves "action" to
                                // the end of the object.
                                v2cObj.Remove("action");
                                v2cObj.Add("action", 4);
                            }
                        }

                        // The false argument overwrites the file, and the whole reserialized JSON
                        // is written back followed by a newline.
                        using (StreamWriter sw = new StreamWriter(handlerFilePath, false))
                        {
                            sw.WriteLine(obj.ToString());
                            sw.Close();
                        }
                    }
                    else
                    {
                        //handlers.json 파일이 없을시
                    }
                }
                else
                {
                    // Other packages keep their settings in a "Local State" file directly under
                    // the package path.
                    string localStatePath = localPath + pkgPath + "\\Local State";
                    FileInfo localStateFi = new FileInfo(localStatePath);

                    if (localStateFi.Exists)
                    {
                        string json = File.ReadAllText(localStatePath);
                        try
                        {
                            Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(json);

                            // When protocol_handler is absent, it is inserted as the sibling right
                            // after the "profile" property, so the file must already contain
                            // "profile".
                            if (obj["protocol_handler"] == null)
                            {
                                obj["profile"].Parent.AddAfterSelf(
                                    new Newtonsoft.Json.Linq.JProperty("protocol_handler",
                                        new Newtonsoft.Json.Linq.JObject(
                                            new Newtonsoft.Json.Linq.JProperty("excluded_schemes",
                                                new Newtonsoft.Json.Linq.JObject(
                                                    new Newtonsoft.Json.Linq.JProperty("v2c", false))
                                            )
                                        )
                                    )
                                );
                            }
                            else
                            {
                                // With protocol_handler present, the code fills in
                                // excluded_schemes and sets its v2c entry to false, building each
                                // missing level.
                                Newtonsoft.Json.Linq.JObject protocolHandlerObj = (Newtonsoft.Json.Linq.JObject)obj["protocol_handler"];

                                if (protocolHandlerObj["excluded_schemes"] == null)
                                {
                                    protocolHandlerObj.Add(new Newtonsoft.Json.Linq.JProperty("excluded_schemes",
                                                                new Newtonsoft.Json.Linq.JObject(
                                                                    new Newtonsoft.Json.Linq.JProperty("v2c", false))
                                                                )
                                                            );
                                }
                                else
                                {
                                    Newtonsoft.Json.Linq.JObject exclObj = (Newtonsoft.Json.Linq.JObject)protocolHandlerObj["excluded_schemes"];

                                    if (exclObj["v2c"] == null)
                                    {
                                        exclObj.Add("v2c", false);
                                    }
                                    else
                                    {
                                        // As above, remove-then-add replaces any existing v2c
                                        // value with false.
                                        exclObj.Remove("v2c");
                                        exclObj.Add("v2c", false);
                                    }
                                }

                            }

                            using (StreamWriter sw = new StreamWriter(localStatePath, false))
                            {
                                sw.WriteLine(obj.ToString());
                                sw.Close();
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        //Local State 파일이 없을시
                    }
                }
            }

        }

       /// <summary>
       /// 프로세스 테이블에 vconf 가 올라가 있는지 체크
       /// </summary>
       /// <returns></returns>
        static private bool IsDupExec()
        {
            bool ret = false;

            // Scans every running process for one named exactly "vconf"; each match shows a yes/no
            // prompt.
            Process[] processes = Process.GetProcesses();
            foreach(Process p in processes)
            {
                if (p.ProcessName.Equals("vconf"))
                {

                    DialogResult result = MessageBox.Show("회상회의 프로그램이 실행 중 입니다. 강제 종료 후 다시 실행 할까요?", "알림", MessageBoxButtons.YesNo);

                    if (result == DialogResult.Yes)
                    {
                        // Yes kills that process and leaves the result false, so Main goes on with
                        // the launch.
                        p.Kill();
                        ret = false;
                    }
                    else if (result == DialogResult.No)
                    {
                        // No makes the result true, which stops Main from launching and shows the
                        // "close it and retry" message instead.
                        ret = true;
                    }

                    
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes one entry under the "V2Conference" source, creating that source in a log named
        /// "v2c" on first use, and always with event ID 8.
        /// </summary>
        static private void WriteEventLogEntry(string message, EventLogEntryType entryType)
        {
            EventLog log = new EventLog();

            if (!EventLog.SourceExists("V2Conference"))
            {
                EventLog.CreateEventSource("V2Conference", "v2c");
            }

            log.Source = "V2Conference";
            int EventID = 8;

            log.WriteEntry(message, entryType, EventID);

            log.Close();
        }
        /// <summary>
        /// With at least one argument this runs as the URL handler; with none it does the first-run
        /// registration, and any escaping exception is printed and logged under "main".
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    //프로세스 테이블 체크
                    bool checkDupExec = IsDupExec();

                    if (!checkDupExec)
                    {
                        try
                        {
                            // The URL is split on '&' and each piece is read as name=value by
                            // taking the text after the first '='; e.g. "x=abc" yields "abc".
                            var data = args[0].Split('&');

                            // Only the server field is read before the version check; a piece with
                            // no '=' throws an index exception, which the inner catch reports as
                            // missing parameters.
                            var server = data[0].Split('=')[1];

                            //파일버젼 체크
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + server + "/ConfService.asmx/chkHandler");
                            // Asks the server's chkHandler service for the current handler version
                            // and reads the whole reply as text.
                            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                            StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.Default);
                            string resultData = reader.ReadToEnd();
                            reader.Close();
                            response.Close();

                            XmlDocument chkXml = new XmlDocument();

                            chkXml.LoadXml(resultData);

                            // The version is taken as the text of the reply document's last child
                            // node.
                            string serverVersion = chkXml.LastChild.InnerText;

                            if (Application.ProductVersion == serverVersion)
                            {
                                // Fields are taken by position, not by name, so the URL must list
                                // them in this fixed order and contain at least eleven pieces.
                                var userKey = data[1].Split('=')[1];
                                var key = data[2].Split('=')[1];
                                var confNo = data[3].Split('=')[1];
                                var confKey = data[4].Split('=')[1];
                                var roomType = data[5].Split('=')[1];
                                var port = data[6].Split('=')[1];
                                var ssl = data[7].Split('=')[1];
                                var subject = data[8].Split('=')[1];
                                var reserved = data[9].Split('=')[1];
                                var aport = data[10].Split('=')[1];

                                // Joins server and port, e.g. server "h" and port "8080" give
                                // "h:8080", used below for the URL, MainURL and UpdateURL
                                // parameters.
                                var url = server + ":" + port;

                                // The subject is URL-decoded first, e.g. "A%20B" becomes "A B",
                                // and then XML-escaped in the command.
                                var displayName = WebUtility.UrlDecode(subject);

                                try
                                {
                                    // Each value goes through SecurityElement.Escape, so "a&b"
                                    // becomes "a&amp;b". The tunnel port has slashes turned to
                                    // spaces and trimmed, so "5000/" becomes "5000". Server, Host
                                    // and TunnelHost all get the same server value.
                                    var targetData = "<iq><query xmlns=\"v2tech:conf:updateclient\" type=\"setparam\"><param name=\"Server\">" + SecurityElement.Escape(server) + "</param><param name=\"Host\">" + SecurityElement.Escape(server) + "</param><param name=\"TunnelHost\">" + SecurityElement.Escape(server) + "</param><param name=\"TunnelPort\">" + SecurityElement.Escape(aport.Replace('/',' ').Trim()) + "</param><param name=\"Account\">" + SecurityElement.Escape(userKey) + "</param><param name=\"Key\">" + SecurityElement.Escape(key) + "</param><param name=\"ConfID\">" + SecurityElement.Escape(confNo) + "</param><param name=\"ConfKey\">" + SecurityElement.Escape(confKey) + "</param><param name=\"DisplayName\">" + SecurityElement.Escape(displayName) + "</param><param name=\"RoomType\">" + SecurityElement.Escape(roomType) + "</param> <param name=\"SSL\">" + SecurityElement.Escape(ssl) + "</param><param name=\"CtrlType\">0</param><param name=\"URL\">http://" + SecurityElement.Escape(url) + "</param><param name=\"MainURL\">http://" + SecurityElement.Escape(url) + "/index.jsp</param><param name=\"UpdateURL\">http://" + SecurityElement.Escape(url) + "/autodownload/autoupdate/autoupdate.xml</param></query></iq>";
                                    var targetConnectData = "<iq><query  xmlns=\"v2tech:conf:updateclient\" type=\"Connect\"></query></iq>";
                                    // The setparam command goes before the Connect command;
                                    // failures are printed and logged but do not show a dialog.
                                    clientUpdator.SendCommand(targetData);
                                    clientUpdator.SendCommand(targetConnectData);
                                }
                                catch(Exception ex)
                                {
                                    Console.WriteLine(ex.Message);

                                    WriteEventLogEntry("SendCommand" + ex.ToString(), EventLogEntryType.Error);

                                }

                            }
                            else
                            {
                                MessageBox.Show("플러그인을 업데이트 하세요.");

                                // Opens the server's /v2c/ page with the default handler for the
                                // http URL.
                                Process.Start("http://" + server + "/v2c/");

                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches every failure in this block, such as a network error, bad
                            // XML or a short argument list, and shows the same missing-parameters
                            // message.
                            MessageBox.Show("파라미터 누락");
                            WriteEventLogEntry("param" + ex.ToString(), EventLogEntryType.Error);
                        }
                        finally
                        {
                            Application.Exit();
                        }
                    }
                    else
                    {
                        MessageBox.Show("화상회의 프로그램이 실행 중 입니다. 종료 후 다시 시도 해 주세요.");
                    }
                }
                else
                {
                    //최초실행
                    MessageBox.Show("플러그인 설정을 위해 모든 브라우저를 종료한 후 확인버튼을 눌러주세요1.");
                    // Registry setup runs before the browser file edits; SetRegistry swallows its
                    // own errors, so SetLocalState runs even if it failed.
                    SetRegistry();
                    SetLocalState();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                WriteEventLogEntry("main" + ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                Application.Exit();
            }
        }

    }
}
