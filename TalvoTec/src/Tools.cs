/*
 * Gathers the helpers the commands share: localized strings from an embedded XML resource, ACIS
 * export of the active drawing's solids, regions and bodies, and lookup of the newest installed
 * preprocessor in the registry. The static constructor loads the strings once before any member is
 * first used, and GetResourceString reads from that dictionary afterwards. ExportToAcis reads
 * entities inside a transaction that it aborts, so the drawing is not changed. Entities found in
 * blocks are copied and moved to where the block places them.
 */
using System;
using System.Windows.Forms;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace TalvoTec
{
    public class Tools
    {
        /// <summary>
        /// Cast to the nanoCAD application object, whose LocaleId, Path and Utility are used for
        /// the locale, PATH filtering and translation.
        /// </summary>
        public static readonly nanoCAD.Application acadApp = HostMgd.ApplicationServices.Application.AcadApplication as nanoCAD.Application;

        static TextDictionary _dictionary;

        static Tools()
        {
            _dictionary = new TextDictionary();
            _dictionary.setLocale(acadApp.LocaleId);
            // A load failure is shown to the user and the dictionary stays empty, so every later
            // GetResourceString call throws for an unknown id.
            try
            {
                var fileStream = System.Reflection.Assembly
                     .GetExecutingAssembly()
                     .GetManifestResourceStream("TalvoTec.ResourceStrings.xml");
                _dictionary.loadFromXml(fileStream);
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message);
                return;
            }
        }

        public static bool ExportToAcis(string filePath)
        {
            var document = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

            // SelectAll takes every object in the drawing; a status other than OK, as with an
            // empty drawing, ends export before a transaction is opened.
            var selAll = document.Editor.SelectAll();
            if (selAll.Status != HostMgd.EditorInput.PromptStatus.OK)
            {
                document.Editor.WriteMessage("\n" + GetResourceString("common/nothingtoexport") + "\n");
                return false;
            }

            // Начало транзакции
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                ObjectId[] objectArray = selAll.Value.GetObjectIds();
                var selectedEntities = new DBObjectCollection();

                foreach (ObjectId objectId in objectArray)
                {
                    DBObject selectedObject = transaction.GetObject(objectId, OpenMode.ForRead);

                    // Only these three types are exported directly; block references are searched
                    // one level deep and all other objects are ignored.
                    if (selectedObject is Solid3d || selectedObject is Region || selectedObject is Body)
                    {
                        selectedEntities.Add(selectedObject);

                    }
                    else if (selectedObject is BlockReference blockReference)
                    {
                        ExtractEntitiesFromBlock(blockReference, transaction, selectedEntities);
                    }
                }

                if (selectedEntities.Count > 0)
                {
                    // Попытка сохранения выделенных объектов в файл
                    try
                    {
                        // AcisOut writes every collected entity, including the moved block copies,
                        // to the given path.
                        Body.AcisOut(filePath, selectedEntities);
                    }
                    catch (System.Exception)
                    {
                        document.Editor.WriteMessage("\n" + GetResourceString("common/exportingerror"));
                        return false;
                    }

                }
                else
                {
                    // Ноль регионов выделено
                    document.Editor.WriteMessage("\n" + GetResourceString("common/nothingtoexport") + "\n");
                    return false;
                }

                // Objects were only read, so aborting undoes nothing; the early returns leave the
                // using block, which disposes the transaction.
                transaction.Abort();
            }

            return true;
        }

        public static string GetEvvoliaPreprocessorPath()
        {
            // The 64-bit registry view is opened explicitly, so the key is looked up in that view
            // rather than one chosen by the process's bitness.
            RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            if (hk == null) return null;
            using (hk)
            using (var evvoliaKey = hk.OpenSubKey(@"Software\Evvolia"))
            {
                if (evvoliaKey == null) return null;

                // Выбирается ключ самой новой установленной версии CAE Evvolia
                string[] allKeys = evvoliaKey.GetSubKeyNames();
                string newestFVKey = "";
                int newestMajorVersion = 0;
                int newestMinorVersion = 0;
                // Keeps the key with the highest major version, then the highest minor:
                // CAE-Evvolia-3.2 beats both CAE-Evvolia-3.1 and CAE-Evvolia-2.9. On an equal
                // version the first key found stays. A key with no version suffix matches the
                // pattern but splits into only two parts, so it is skipped.
                foreach (string key in allKeys)
                    if (Regex.IsMatch(key, k_VersionKeyPattern, RegexOptions.IgnoreCase))
                    {
                        string[] splitted = key.Split(new char[] { '-' });
                        if (splitted.Length >= 3)
                        {
                            string[] splittedVersion = splitted[2].Split(new char[] { '.' });
                            int  majorVersion = int.Parse(splittedVersion[0]);
                            // A version with no dot, such as 5, counts as 5.0.
                            int  minorVersion = splittedVersion.Length > 1 ? int.Parse(splittedVersion[1]) : 0;
                            if (majorVersion > newestMajorVersion)
                            {
                                newestMajorVersion = majorVersion;
                                newestMinorVersion = minorVersion;
                                newestFVKey = key;
                            }
                            else if (majorVersion == newestMajorVersion && minorVersion > newestMinorVersion)
                            {
                                newestMinorVersion = minorVersion;
                                newestFVKey = key;
                            }
                        }
                    }
                if (newestFVKey == "")
                    return null;

                using (var fvKey = evvoliaKey.OpenSubKey(newestFVKey))
                {
                    if (fvKey == null)
                        return null;

                    // Also returns null when the Preprocessor value is missing or is not a string.
                    return fvKey.GetValue("Preprocessor") as string;
                }
            }
        }

        public static string GetResourceString(string id)
        {
            return _dictionary.getString(id);
        }

        /// <summary>
        /// Any exception from the host's translation returns the text unchanged.
        /// </summary>
        public static string RtBindingTranslate(string oldStr)
        {
            try
            {
                return acadApp.Utility.TranslateString(oldStr);
            }
            catch (System.Exception)
            {
                return oldStr;
            }
        }

        // Work with blocks
        private static void ExtractEntitiesFromBlock(BlockReference br, Transaction transaction, DBObjectCollection outEntities)
        {
            var blRecord = transaction.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            foreach (ObjectId id in blRecord)
            {
                DBObject obj = transaction.GetObject(id, OpenMode.ForRead);
                if (obj is Solid3d || obj is Region || obj is Body)
                {
                    Entity entity = obj.Clone() as Entity;
                    entity.TransformBy(br.BlockTransform);
                    outEntities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Matched case-insensitively: the name must start with CAE-Evvolia and may end with one
        /// optional -major or -major.minor suffix of digits.
        /// </summary>
        private const string k_VersionKeyPattern = @"^CAE-Evvolia(-\d+(\.\d+)?)?$";
    }
}
