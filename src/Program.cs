/*
 * Removes certain SDK-related entries from the machine-wide Path stored in the registry, or, with
 * the 1073 argument, moves a misplaced manifest file instead. Main reads the single argument into
 * a mode, refuses to continue without administrator rights, and then runs either the manifest move
 * or CleanPath. CleanPath reads the raw Path, splits it on semicolons, drops entries matching two
 * regular expressions, and rebuilds the rest into newPathEnv. Depending on the mode it then
 * reports, asks before writing, or writes silently; each write first saves the old value to a
 * timestamped backup file and then broadcasts a setting change. The static fields carry state
 * between these steps, so GetMode must run before CleanPath, and CleanPath must fill newPathEnv
 * before anything writes it.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CleanUp
{
    class Program
    {
        /// <summary>
        /// Every value at or below zero makes Main print the usage text and return -1, so "H"
        /// (mapped to DontCare) behaves the same as a bad argument.
        /// </summary>
        private enum mode { Help   = -1, 
                            UnrecognizedArg = -2,
                            WrongArgCount   = -3,
                            DontCare = 0, 
                            Fix      = +1, 
                            Report   = +2, 
                            Silent   = +3,
                            Repair1073   = +4 
                          }
        /// <summary>
        /// Set once in Main from GetMode and read by the switch at the end of CleanPath.
        /// </summary>
        static private mode theMode = mode.Help;
        static string ans;
        /// <summary>
        /// Rebuilt by CleanPath from the entries that survive filtering; it is the value written to
        /// the registry.
        /// </summary>
        static string newPathEnv = "";
        /// <summary>
        /// Raw registry value, read without expanding %VAR% references, so the backup file holds
        /// the exact original text.
        /// </summary>
        static string oldPathEnv = "";
        // Verbose indicates full console output.
        static bool verbose           = false;

        /// <summary>
        /// True when old and new paths expand to the same string; every mode uses it to skip
        /// writing when nothing would change.
        /// </summary>
        static bool pathsAreIdentical = false; // paths are identical
        static string pathEnvName     = "";

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName 
            ([MarshalAs(UnmanagedType.LPTStr)] string path,
             [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
             int longPathLength);

        /// <summary>
        /// Turns an 8.3 short path into its long form so the regular expressions can match long
        /// directory names. GetLongPathName fills the builder only when the path exists and fits in
        /// 255 characters; otherwise the result is empty and the caller keeps its own string.
        /// </summary>
        static string ChangeEnvToLongForm(string shortEnvPath)
        {
            StringBuilder stringBuilder = new StringBuilder(255);
            
            try
            {
                GetLongPathName(shortEnvPath, stringBuilder, stringBuilder.Capacity);
            }
            catch (Exception e)
            {
                e.Message.ToString();
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Every line goes through Message, so the text appears only while verbose is true; Main
        /// sets verbose before calling this.
        /// </summary>
        private static void Usage()
        {
            Message(Environment.NewLine);
            Message("");
            Message("");
            Message("此实用程序将清理所有对 BTILDIR 和 \nBREWMPSDK 相关路径的引用的路径环境，二者都具有 " +
                "%BTILDIR% 和 %BREWMPSDK% 逻辑\n及显式展开的路径。");
            Message(Environment.NewLine);
            Message("");
            Message("如果在路径中找到任一 \nBTILDIR 模式类型，它会将字符串 " +
                    "%BTILDIR%\\Host\\bin 附在路径前面。");
            Message(Environment.NewLine);
            Message("它将删除所有对 %BREWMPSDK%\\system\\inc 的引用。");
            Message(Environment.NewLine);
            Message("");
            Message("如果对路径做出更改，它将会在以下目录中\n" +
                    "创建原始版本的时间戳备份副本:");
            Message("<user>\\Application Data\\Talvavan\\Brew MP\\CleanUp。");
            Message(Environment.NewLine);
            Message("如果路径相同，则不会做出更改。");
            Message(Environment.NewLine);
            Message("命令行选项:" + Environment.NewLine);
            Message("F:修复    - 用户批准时在路径环境中更正基于 BTILDIR " +
                    "或 BREWMPSDK 的“损坏”。");
            Message("H:帮助   - 此消息。");
            Message("R:报告 - 显示路径环境的状态，没有进一步的操作。");
            Message("S:静默 - 静默修复路径环境，没有用户反馈。" + Environment.NewLine +
                    " " + Environment.NewLine);
        }       
      
        /// <summary>
        /// The single output gate: with verbose false nothing is printed, which is what silent and
        /// 1073 modes rely on.
        /// </summary>
        private static void Message(string str)
        {
            if (verbose == true)
                Console.WriteLine(str);
        }

        static bool Copy_1_0_7_3_Manifest()
        {
            bool fileExists = false;
            // This was an incorrect version of the Brew MP 1.0 Rev 7.3 Manifest
            // file.  This routine takes the name of the rogue manifest file, copies
            // it to the location it is supposed to go,
            // renames it, and deletes the old file.

            string oldFileName = "manifest 1.0.7.3.1217638.xml";
            string newFileName = "manifest.xml";
            string defaultDrive = @".\";
            string baseDirPath  = Environment.GetEnvironmentVariable("BREWMP_TOOLSETS_ALL");
            
            // With BREWMP_TOOLSETS_ALL unset, the concatenation yields a path starting with a
            // backslash, which is then resolved against the current drive.
            baseDirPath = baseDirPath + "\\Toolset 1.0 Rev 7.3.1217638";
            // The misplaced file is looked for in the current working directory, not the toolset
            // folder.
            string oldFilePath = Path.Combine(defaultDrive, oldFileName);

            if (File.Exists(oldFilePath))
            {
                
                // When the target folder is missing, nothing is copied or deleted, yet the method
                // still reports that the file was found.
                if (Directory.Exists(baseDirPath))
                {
                    string newFilePath = Path.Combine(baseDirPath, newFileName);
                    // Overwrite is true, so an existing manifest.xml in the toolset folder is
                    // replaced.
                    File.Copy(oldFilePath, newFilePath, true);
                    // The misplaced file is deleted only once it has been copied.
                    File.Delete(oldFilePath);
                }

                fileExists = true;
            }   // Error - no manifest file to move.
            else
            {
                // Forces output on so the usage text is shown even though 1073 mode ran quietly.
                verbose = true;
                Usage();
            }

            return fileExists;           
        }

        static void SetRegKeyToExpand()
        {
            RegistryKey theMachine = Registry.LocalMachine;
            RegistryKey theKey;

            theKey = theMachine.OpenSubKey
                     ("SYSTEM\\CurrentControlSet\\Control\\" + 
                      "Session Manager\\Environment", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // ExpandString (REG_EXPAND_SZ) keeps %VAR% entries such as the prepended BTILDIR entry
            // resolvable; a plain string value would leave them literal.
            theKey.SetValue
                    (pathEnvName, newPathEnv, RegistryValueKind.ExpandString);

            BroadcastChange();   
        }
		
		
        /// <summary>
        /// Returns 0 when processing finished, -3 when the Path value is absent and -4 when it is
        /// empty; Main only prints nonzero codes.
        /// </summary>
        static int CleanPath()
        {
            string[] listEnvPath;

            RegistryKey theMachine = Registry.LocalMachine;
            RegistryKey theKey;

            theKey = theMachine.OpenSubKey
                   ("SYSTEM\\CurrentControlSet\\Control\\" +
                    "Session Manager\\Environment", RegistryKeyPermissionCheck.ReadWriteSubTree);
            
            // GetValue returns the supplied null default for a missing value, and calling ToString
            // on it throws, which the catch turns into the -3 result.
            try                 // theKey.GetValue(pathEnvName) can be null.
            {
                oldPathEnv = theKey.GetValue(pathEnvName, null,
                             RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
            }
            catch (NullReferenceException e)
            {                
                e.Message.ToString();
                
                Message("环境变量 " + pathEnvName + " 不存在。");
                return -3;
            }
            
            if (oldPathEnv.Length == 0)
            {
                Message("环境变量 " + pathEnvName + " 为空。");
                return -4;
            }

            Message(Environment.NewLine + "原始 " + pathEnvName + ":");
            Message("==============");
            Message(oldPathEnv + Environment.NewLine);
            // Empty pieces from doubled or trailing semicolons are skipped in the loop, so they
            // disappear from the rebuilt path.
            listEnvPath  = oldPathEnv.Split(new Char[] {';'});

            // ToLower leaves the escapes intact; the expression matches a lowercase brew, any
            // text, then the literal platform\system\inc; IgnoreCase makes the lowering redundant
            // but harmless.
            string sPattern1 = "Brew.*platform\\\\system\\\\inc".ToLower();
            string sPattern2 = "BTIL.*\\\\Host\\\\bin".ToLower();

            Regex patternMatch1 = new Regex(sPattern1, RegexOptions.IgnoreCase);
            Regex patternMatch2 = new Regex(sPattern2, RegexOptions.IgnoreCase);

            newPathEnv = "";
            bool foundTheBadString = false;
            
            Message("找到以下内容:");
            Message("-------------------------" + Environment.NewLine);

            foreach (string dir in listEnvPath)
            {
                if (dir.Length != 0)
                {
                    // Matching runs on the expanded, lowercased, long-form text, while the
                    // untouched original entry dir is what gets kept, so saved entries retain
                    // their %VAR% form and case.
                    string strDir  = Environment.ExpandEnvironmentVariables
                                                          (dir.ToLower());
                    string longDir = ChangeEnvToLongForm(strDir);

                    if (longDir.Length > 0)
                        strDir = longDir;

                    // The first pattern wins: an entry matching both is treated as an include
                    // directory and dropped without setting foundTheBadString.
                    Match m = patternMatch1.Match(strDir.ToLower());
                    Match n = patternMatch2.Match(strDir);

                    // Matching include entries are dropped whether or not the directory exists;
                    // the existence check only changes the message.
                    if (m.Success == true)
                    {
                        if (Directory.Exists(strDir) == true)
                        {
                            Message(Environment.NewLine + "有效的路径:");
                            Message(dir);
                        }
                        else
                        {
                            Message(Environment.NewLine + "不存在的路径:" +
                                    Environment.NewLine + "-----------------");
                            Message(dir);
                        }                        
                    }
                    else if (n.Success == true) 
                    {
                        if (Directory.Exists(strDir) == true)
                        {
                            foundTheBadString = true;
                            Message(dir);
                        }
                        else
                        {
                            Message(dir);
                        }
                    }
                    else                             // Save this entry.
                    {
                        if (newPathEnv.Length == 0)  // Don't need ';'
                            newPathEnv = dir;
                        else
                            newPathEnv = newPathEnv + ";" + dir;
                    }
                }
            }
            
            string extra;

            extra = "";
            if (foundTheBadString == true)
                extra = @"%BTILDIR%\Host\bin;";

            // Example: C:\Tools;C:\btil\Host\bin;C:\brew\platform\system\inc with C:\btil\Host\bin
            // present becomes %BTILDIR%\Host\bin;C:\Tools.
            newPathEnv = extra + newPathEnv;

            // Both sides are expanded before comparing, so an existing entry written with a
            // variable and one written with its expanded text count as the same.
            string temp_old = Environment.ExpandEnvironmentVariables(oldPathEnv);
            string temp_new = Environment.ExpandEnvironmentVariables(newPathEnv);

            pathsAreIdentical = false;
            if (temp_old.Equals(temp_new) == true)
                pathsAreIdentical = true;

            if (verbose == true && !pathsAreIdentical)
            {
                Message(Environment.NewLine + "新的备选路径 " + pathEnvName + ":");
                Message("===================");
                Message(newPathEnv + Environment.NewLine);
            }

            switch (theMode)
            {
                case mode.Fix:

                    if (pathsAreIdentical == true)
                    {
                        Message(Environment.NewLine + "路径相同。不需要更改。");
                        break;
                    }

                    Message(Environment.NewLine + "\t\t\t\t=======");
                    Message("\t\t\t\t  注意");
                    Message("\t\t\t\t=======" + Environment.NewLine);
                    Message("\t如果您继续更新 " + pathEnvName + "，将创建");
                    Message("\t包含原始 " + pathEnvName + " 副本的文件，");
                    Message(""); 
                    Message("其名称的一部分是\t时间戳。它将被写入 \n\t" +
                            "<user>\\Application Data\\Talvavan\\Brew MP\\CleanUp。");
                    Message(Environment.NewLine);
                    Message("是否要用新值覆盖 " + pathEnvName + " (Y/N)? ");
                    // Console.ReadLine returns null at end of input; the IsNullOrEmpty check
                    // treats that, and an empty line, as No.
                    ans = Console.ReadLine();

                    // Only the first character is tested after uppercasing, so y, Y, yes or Yes
                    // all approve the write.
                    if (!string.IsNullOrEmpty(ans) && ans.ToUpper()[0].Equals('Y'))
                    {
                        // The backup is written before the registry value changes, so a failure
                        // while writing the file stops the run before Path is touched.
                        string fileName = BackupEnvName(pathEnvName);
                        Message("备份路径环境: " + fileName);
                        WriteBackupToFile(oldPathEnv, fileName);
                        // theKey was opened writable above, so the same handle serves the read and
                        // this write.
                        theKey.SetValue(pathEnvName, newPathEnv, RegistryValueKind.ExpandString);                        
                        BroadcastChange();
                    }
                    break;

                case mode.Report:
                    if (pathsAreIdentical == true)
                    {
                        Message(Environment.NewLine + "不需要更改 " + pathEnvName + "。");
                    }
                    break;

                // Same write sequence as Fix without the prompt; in Silent mode verbose is false,
                // so the backup file name is not printed either.
                case mode.Silent:

                    if (pathsAreIdentical == false)
                    {
                        string fileName = BackupEnvName(pathEnvName);
                        WriteBackupToFile(oldPathEnv, fileName);
                        theKey.SetValue(pathEnvName, newPathEnv, RegistryValueKind.ExpandString);
                        BroadcastChange();
                    }
                    break;
            }
            return 0;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern UInt32 SendMessageTimeoutA(UInt32 hWnd, 
            UInt32 Msg, 
            UInt32 wParam, 
            [MarshalAs(UnmanagedType.LPStr)] string lParam, 
            SendMessageTimeoutFlags fuFlags, 
            UInt32 uTimeout, 
            out UInt32 lpdwResult);

        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        /// <summary>
        /// Sends WM_SETTINGCHANGE with the text "Environment" to the broadcast handle so running
        /// programs such as Explorer reload environment values; without it, new processes started
        /// from them would keep the old Path.
        /// </summary>
        static void BroadcastChange()
        {
            // Notify Windows, all windows, that the environment may change.
            UInt32 nWindow   = 0xffff;
            UInt32 nMsg      = 0x001A; 
            UInt32 wParam    = 0;   // no contents with WM_SETTINGCHANGE
            UInt32 nReturn;

            // ABORTIFHUNG with a 5000 ms timeout stops a hung window from blocking the tool; the
            // result and return value are not checked.
            SendMessageTimeoutA(nWindow,
                                nMsg,
                                wParam,
                                "Environment",
                                SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                                5000,
                                out nReturn);
        }

        /// <summary>
        /// Exactly one argument is accepted, compared case-insensitively; none or several give
        /// WrongArgCount and any other single word gives UnrecognizedArg.
        /// </summary>
        static mode GetMode(string[] args)
        {
            mode currentMode = mode.DontCare;   

            if (args.Length == 1)
            {
                if (args[0].ToUpper().Equals("F") == true)
                    currentMode = mode.Fix;
                else
                    if (args[0].ToUpper().Equals("H") == true)
                        currentMode = mode.DontCare;
                    else
                        if (args[0].ToUpper().Equals("R") == true)
                            currentMode = mode.Report;
                        else
                            if ((args[0].ToUpper().Equals("S")  == true) ||
                                (args[0].ToUpper().Equals("/S") == true))
                            {
                                currentMode = mode.Silent;
                                // Main has already set verbose to true before calling this, so
                                // this assignment is what silences these modes.
                                verbose     = false;
                            }
                            else
                                if (args[0].ToUpper().Equals("1073") == true)
                                {
                                     currentMode = mode.Repair1073;
                                     verbose     = false;
                                }
                                else
                                     currentMode = mode.UnrecognizedArg;
            }
            else
            {
                currentMode = mode.WrongArgCount;
            }

            return currentMode;
        }

        /// <summary>
        /// Builds env_BrewMP_ followed by yyyyMMdd_HHmm and .bak, zero-padding month, day, hour and
        /// minute; for example month 3, day 7, hour 9, minute 5 give 0307_0905.
        /// </summary>
        static string BackupEnvName(string env)
        {
            DateTime now = DateTime.Now;

            string month;
            string day;
            string hour;
            string minute;
            string name;

            if (now.Month < 10)
                month = "0" + now.Month.ToString();
            else
                month = now.Month.ToString();
           
            if (now.Day   < 10)
                day   = "0" + now.Day.ToString();
            else
                day   = now.Day.ToString();

            if (now.Hour < 10)
                hour = "0" + now.Hour.ToString();
            else
                hour = now.Hour.ToString();
            
            if (now.Minute < 10)
                minute = "0" + now.Minute.ToString();
            else
                minute = now.Minute.ToString();

            name = env + "_BrewMP_" + now.Year.ToString() + 
                             month                        +
                             day                          +
                             "_"                          +
                             hour                         +
                             minute;

            name = name + ".bak";

            return name;
        }

        /// <summary>
        /// Writes the file under the user's roaming application data folder, creating the folder
        /// first if needed.
        /// </summary>
        static void WriteBackupToFile(string oldEnv, string backupFileName)
        {
            string userDir = Environment.GetFolderPath
                            (Environment.SpecialFolder.ApplicationData);
            userDir = Path.Combine(userDir, "Talvavan\\Brew MP\\CleanUp");
            
            if (Directory.Exists(userDir) == false)
                Directory.CreateDirectory(userDir);

            string pathFileName = userDir + "\\" + backupFileName; 
            // StreamWriter replaces an existing file, so two backups made in the same minute share
            // a name and the later one wins.
            TextWriter outfile = new StreamWriter(pathFileName);
           
            outfile.Write(oldEnv);
            outfile.Close();
        }

        static int Main(string[] args)
        {
            pathEnvName   = "Path";
            // Verbose starts on and GetMode may turn it off, so usage errors are always printed.
            verbose       = true;
            theMode       = GetMode(args);
           
            if (theMode <= 0)
            {
                Usage();
                return -1;
            }

            WindowsIdentity user  = WindowsIdentity.GetCurrent();
            WindowsPrincipal role = new WindowsPrincipal(user);

            // Writing under HKEY_LOCAL_MACHINE needs an elevated process; checking here stops
            // before any registry key or file is opened.
            if (role.IsInRole(WindowsBuiltInRole.Administrator) == false)
            {
                Console.WriteLine("此操作需要管理员权限。");
                return -1;
            }

            if (theMode == mode.Repair1073)
            {
                // Both outcomes return 0; the not-found case has already printed the usage text.
                if (Copy_1_0_7_3_Manifest() == false)
                    return 0;
            }
            else
            {
                // The CleanPath result affects only the printed message; Main returns 0 either
                // way.
                int nError = CleanPath();
                if (nError != 0)
                    Message("错误: " + nError);
            }

            return 0;
        }   // end of main()
    }
}
