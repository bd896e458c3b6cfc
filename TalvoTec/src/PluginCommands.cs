/*
 * Registers three host commands that pass the drawing's solids to outside tools. One opens a
 * download web page. One saves an ACIS .sat file to a place the user picks and then offers to open
 * a web page. One writes a temporary .sat file and starts the preprocessor found by
 * Tools.GetEvvoliaPreprocessorPath with that file. Both export paths call Tools.ExportToAcis,
 * which prints its own failures to the command line, so these methods only act on its true or
 * false result.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using HostMgd.ApplicationServices;
using Microsoft.Win32;
using Teigha.Runtime;
using System.Windows.Forms;

namespace TalvoTec
{
    class PluginCommands
    {
        #region Clating menu commands
        [CommandMethod("EvvoliaDownloadBundle")]
        public static void  DownloadCAEEvvoliaCommand()
        {
            // UseShellExecute = true lets the operating system open the address in the default
            // browser; without it the address would be run as a program name.
            Process.Start(new ProcessStartInfo("https://www.cae-solver.example/") { UseShellExecute = true });
        }

        [CommandMethod("EvvoliaExportForCloud")]
        public static void OpenSim4DesignCommand()
        { 
            // File location 
            var saveFileDialog = new SaveFileDialog()
            {
                Filter = Tools.GetResourceString("common/satfile") + " (*.sat)|*.sat"
            };

            // If the file name is set, open it for export
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Only a true result leads to the prompt; on false the message is already printed
                // and the command just ends.
                var exportSuccess = Tools.ExportToAcis(saveFileDialog.FileName);
                if (exportSuccess)
                {
                    // Goes to the cloud service site
                    var promptMessage = Tools.GetResourceString("common/exportforcloudsuccess");
                    var captionMessage = Tools.GetResourceString("common/caption");
                    if (MessageBox.Show(promptMessage, captionMessage, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo("https://www.cloud-simulation.example/") { UseShellExecute = true });
                    }
                }
            }
        }

        [CommandMethod("EvvoliaExportToBundle")]
        public static void ExportAcisCommand()
        {
            // Получение пути к препроцессору CAE Evvolia
            string preprocessorPath = Tools.GetEvvoliaPreprocessorPath();
            if (preprocessorPath == null)
            {
                var messageString = Tools.GetResourceString("common/evvolianotinstalled");
                var messageCaption = Tools.GetResourceString("common/caption");
                // With no installation found, the user may go to the download page; either answer
                // ends the command, since there is nothing to start.
                if (MessageBox.Show(messageString, messageCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                {
                    DownloadCAEEvvoliaCommand();
                }

                return;
            }

            // файл в temp
            string filePath = Path.GetTempFileName();
            // GetTempFileName has already created an empty file, so that file is deleted when
            // export fails.
            if (!Tools.ExportToAcis(filePath))
            {
                // Ошибки не нужно выводить. Их выводит сам ExportToAcis().
                File.Delete(filePath);
                return;
            }

            string fileWithExtensionNamePath = filePath + ".sat";
            // The preprocessor is given a name that ends in .sat, so the written file is renamed
            // rather than exported again under a new name.
            File.Move(filePath, fileWithExtensionNamePath);

            // Запуск препроцессора CAE Evvolia с передачей имени файла для загрузки
            var startInfo = new ProcessStartInfo(
                preprocessorPath.Replace("evvolia.exe", "evvolial.exe"),
                "-nojournal -model \"" + fileWithExtensionNamePath + "\"")
            {
                UseShellExecute = false
            };

            // Удаляем из переменной окружения PATH путь к nanocad, 
            // так как с ним запуск evvolial.exe может завершаться с ошибкой 
            // из-за конфликта библиотек.
            StringDictionary env = startInfo.EnvironmentVariables;
            // UseShellExecute = false is what makes changes to EnvironmentVariables reach the
            // child process; only the child's copy of PATH changes, not nanoCAD's own.
            string path = env["PATH"];
            string nanocadPath = Tools.acadApp.Path; // путь до папки с nanocad
            string[] pathsArray = path.Split(new[] { ';' });
            var pathBuilder = new StringBuilder(path.Length);
            foreach (var currentPath in pathsArray)
            {
                // Entries are dropped by a case-insensitive prefix match: with nanoCAD in C:\CAD,
                // both C:\CAD and C:\CAD\bin are removed, and every other entry is kept and
                // followed by ';'.
                if (!currentPath.StartsWith(nanocadPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    pathBuilder.Append(currentPath);
                    pathBuilder.Append(';');
                }
            }

            // Length - 1 cuts off the ';' added after the last kept entry.
            path = pathBuilder.ToString(0, pathBuilder.Length - 1);
            env["PATH"] = path;

            Process.Start(startInfo);
        }
        #endregion
    }
}
