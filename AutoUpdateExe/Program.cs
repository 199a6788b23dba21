/*
 * Updates an installation from the console in three steps. It picks the most recently written
 * subfolder of the auto-update folder, uninstalls the current installation, and runs the installer
 * from that folder silently into the base directory. It then copies a few user settings from the
 * package's SettingFile.json into the installed JSON file. Install hands the chosen folder back
 * through its ref argument so that the settings step reads the same package, and that step runs
 * only after Install reports success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;


namespace AutoUpdateExe
{
    class Program
    {
        /// <summary>
        /// Matches the package's SettingFile.json; only these four values are carried into the
        /// installed file.
        /// </summary>
        public class RecordConfig
        {

            public String releaseNoteUrl { get; set; }
            public String lastCheckeTime { get; set; }

            public bool autoCheckSetting { get; set; }
            public bool showTutorial { get; set; }
          


        }



        public class ModelsItem
        {
            public String modelGroup { get; set; }
            public List<String> modelName { get; set; }
        }



        /// <summary>
        /// Holds the installed file's data object: it is read, four fields are overwritten, and the
        /// whole object is serialized back, so JSON keys with no property here are not written
        /// back.
        /// </summary>
        public class EligibleDeviceData
        {
            public List<String> categories { get; set; }

            public List<ModelsItem> models { get; set; }
            public List<string> thingsproVersion { get; set; }
            public string tppVersion { get; set; }
            public bool ScanAllDevices { get; set; }
            public string newPackageVersion { get; set; }
            public bool autoCheckSetting { get; set; }
            public string lastCheckedTime { get; set; }
            public bool closeStatus { get; set; }
            public string downloadUrl { get; set; }
            public string releasenoteUrl { get; set; }
            public string DLM { get; set; }
            public bool showTutorial { get; set;}

 

        }

        public class EligibleDeviceRoot
        {
            public EligibleDeviceData data { get; set; }
        }


        /// <summary>
        /// Starts the program through the shell with a hidden window and blocks until it exits; the
        /// exit code is not read, so only a failure to start raises an exception.
        /// </summary>
        private static void RunArgument(string filename, string arguments)
        {
            using (Process p = new Process())
            {
            p.StartInfo.FileName = filename;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            p.Start();
            p.WaitForExit();
            }
        }

        /// <summary>
        /// Remove install file
        /// </summary>
        /// <returns> true if the removal ran </returns>
        private static bool Remove()
        {
            // Only the first unins*.exe in the top level of the base directory is used.
            bool removeSuccess = false;
            string[] unsPath = Directory.GetFiles(Setting.BaseDirectoryPath, "unins*.exe", SearchOption.TopDirectoryOnly);
            if (unsPath.Length > 0)
            {

                string unsPath1 = unsPath[0];

                try
                { 

                    // https://stackoverflow.com/questions/29080028/how-does-innosetup-work-with-exe-compiled-by-python-when-running-with-p
                    RunArgument("sc.exe", string.Format("stop \"AIG QuickOn\""));
                    RunArgument("sc.exe", string.Format("delete \"AIG QuickOn\""));
                    RunArgument(unsPath1, "/VERYSILENT /NORESTART");
                    // Reached only when the service stop, the service delete and the silent
                    // uninstall all started without throwing.
                    removeSuccess = true;
                }
                catch (Exception ex)
                {
                    // Remove then returns false, and Install stops before running the new
                    // installer.
                    Setting.logger.LogEvent("Remove fail exception: {0}", ex);


                }
            }
            else
            {
                Setting.logger.LogEvent("None Install package");
            }
            return removeSuccess;
        }

        /// <summary>
        /// Install new file if package exist
        /// </summary>
        private static bool Install(ref string intallFileDir)
        {
            bool installSuccess = false;
            string tempPath = Setting.autoUpdateFolderPath;


            // A missing update folder counts the same as an empty one: no package.
            string[] directoryLargeLastWriteTime = Directory.Exists(tempPath) ? Directory.GetDirectories(tempPath) : new string[0];

            // maxTime starts at DateTime.MinValue, so any real timestamp beats it; with folders
            // written at 10:00 and 11:00 the 11:00 one is chosen, and with equal times the first
            // listed is kept because the test is strict.
            DateTime maxTime = new DateTime();
            string fullInstallPath = string.Empty;
            for (int i = 0; i < directoryLargeLastWriteTime.Length; i++)
            {
                DateTime filetime = File.GetLastWriteTime(directoryLargeLastWriteTime[i]);
                if (maxTime < filetime)
                {
                    maxTime = filetime;
                    intallFileDir = directoryLargeLastWriteTime[i];


             
                   
                }
            }

            if (string.IsNullOrEmpty(intallFileDir))
            {
                Setting.logger.LogEvent("None Install package");
                return installSuccess;
            }

            string[] installFilePaths = Directory.GetFiles(intallFileDir);
            
            for (int i = 0; i < installFilePaths.Length; i++)
            {
                // Tests the full path, case-sensitively; when several files match, the last one
                // listed wins.
                if (installFilePaths[i].Contains("AIG-QuickON") && installFilePaths[i].Contains(".exe"))
                    fullInstallPath = installFilePaths[i];
            }

            // Remove runs only once an installer has been found, and a failed removal aborts the
            // install.
            if (fullInstallPath == string.Empty || !Remove())
                return installSuccess;

            try
            {
                /** Run TPP install exe  script with silent mode
                 *ref  https://stackoverflow.com/questions/29080028/how-does-innosetup-work-with-exe-compiled-by-python-when-running-with-p
                 * 
                 */
                RunArgument(fullInstallPath, "/VERYSILENT /SP- /DIR=\"" + Setting.BaseDirectoryPath + "\"");
                // The /DIR value installs into the same base directory that Remove just
                // uninstalled.
                installSuccess = true;

               
            }
            catch (Exception ex)
            {
                Setting.logger.LogEvent("Install fail exception {0} : ", ex);
             


            }

            return installSuccess;

        }

        private static void TPPJsonSetting(string intallFileDir) {

            try
            {
                

                // intallFileDir comes from Directory.GetDirectories and is rooted when the update
                // folder path is; Path.Combine then drops the parts before it, so the file is read
                // from the chosen package folder.
                string jsonSettingPath = Path.GetFullPath(Path.Combine(Setting.autoUpdateFolderPath, intallFileDir, "SettingFile.json"));
                Console.WriteLine(jsonSettingPath);
                RecordConfig recordConfig = new RecordConfig();
                var jsonUserDataContent = File.ReadAllText(jsonSettingPath);
                recordConfig = JsonConvert.DeserializeObject<RecordConfig>(jsonUserDataContent);
                EligibleDeviceRoot eligibleDeviceRoot = new EligibleDeviceRoot();

                string jsonOriginalPath = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "AIGQuickON.json"));
                Console.WriteLine(jsonOriginalPath);
                var jsonOriginalData= File.ReadAllText(jsonOriginalPath);
                eligibleDeviceRoot = JsonConvert.DeserializeObject<EligibleDeviceRoot>(jsonOriginalData);
                // Only these user fields carry over; every other field keeps the value the new
                // install wrote. A missing data object throws and lands in the catch below.
                eligibleDeviceRoot.data.autoCheckSetting= recordConfig.autoCheckSetting;
                eligibleDeviceRoot.data.lastCheckedTime = recordConfig.lastCheckeTime;
                eligibleDeviceRoot.data.releasenoteUrl= recordConfig.releaseNoteUrl;
                eligibleDeviceRoot.data.showTutorial= recordConfig.showTutorial;
               

               
                // Json.NET's default formatting writes the file back as compact, unindented JSON.
                File.WriteAllText(jsonOriginalPath,JsonConvert.SerializeObject(eligibleDeviceRoot));
                Console.WriteLine("TPPJsonSetting done");

            }
            catch (Exception ex) {

                Console.WriteLine("TPPJsonSetting Fail: " + ex.ToString());

            }

            // Waits for console input whether the merge succeeded or failed.
            Console.ReadLine();
        }

        static void Main(string[] args)

        {
            


            // Runs before Install, which reads Setting's paths and logger.
            Setting.SetBasePath();
            string intallFileDir = string.Empty;
            // The merge uses the folder that Install chose.
            if (Install(ref intallFileDir))
            {
                TPPJsonSetting(intallFileDir);
            }
        }
    }
}
