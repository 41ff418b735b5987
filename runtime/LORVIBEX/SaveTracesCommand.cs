/*
 * Writes trace text to Temp/Traces/traces_<fileName>.txt, only in the editor with trace recording
 * on.
 */
using System;
using System.IO;

namespace LORVIBEX
{    
    public class SaveTracesCommand
    {
        const string TEMP_FOLDER = "Temp";
        const string TRACES_FOLDER = TEMP_FOLDER + "/Traces";
        public static void Save(string stringToWrite, string fileName)
        {
            if (!Platform.Instance.isEditor || !Platform.Instance.RecordTraces)
                return;
            var file = TRACES_FOLDER + "/traces_" + fileName + ".txt";

            // CreateDirectory does nothing when the folder already exists; these calls sit outside
            // the try, so their errors are not caught.
            Directory.CreateDirectory(TEMP_FOLDER);
            Directory.CreateDirectory(TRACES_FOLDER);

            try
            {
                // File.CreateText overwrites an earlier file with the same name; write errors are
                // logged as warnings.
                using (StreamWriter writer = File.CreateText(file))
                {
                    writer.WriteLine(stringToWrite);
                }
            }
            catch (Exception ex)
            {
                Platform.Instance.logger.Warning("Saving traces error: " + ex); 
            }
        }
    }
}
