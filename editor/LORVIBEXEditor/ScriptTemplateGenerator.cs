/*
 * Adds two Assets/Create menu commands that each write a script template to a fixed path under the
 * project's Temp folder and pass it to Unity's ProjectWindowUtil, which asks for a file name and
 * creates the script from it. Each command rewrites its template file on every use.
 */
using System.IO;
using UnityEditor;

namespace LORVIBEXEditor
{
    class ScriptTemplateGenerator
    {
        private const string ServerObjectTemplatePath = "Temp/LORVIBEXTemplates/ServerObjectTemplate.cs";

        private const string ServerObjectTemplate =
@"using LORVIBEX.ServerObjects;

[Register(""#SCRIPTNAME#"")]
public class #SCRIPTNAME# : ServerObject
{

}
";
        [MenuItem("Assets/Create/Game Plumbing Framework/ServerObject",priority = 97)]
        private static void CreateServerObjectScript()
        {
            // This resolves to Temp/LORVIBEXTemplates, relative to the project folder;
            // WriteAllText fails if it does not exist.
            var d = Path.GetDirectoryName(ServerObjectTemplatePath);
            if (!Directory.Exists(d))
            {
                Directory.CreateDirectory(d);
            }

            File.WriteAllText(ServerObjectTemplatePath, ServerObjectTemplate);
            // Unity replaces every #SCRIPTNAME# with the chosen file name, so the class name and
            // Register key both match it.
            ProjectWindowUtil.CreateScriptAssetFromTemplateFile(ServerObjectTemplatePath, "ServerObject.cs");
        }

        
        private const string ServerObjectTestTemplatePath = "Temp/LORVIBEXTemplates/ServerObjectTestTemplate.cs";
        private const string ServerObjectTestTemplate =
@"using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEXEditor;
using System.Threading.Tasks;
using NUnit.Framework;

[TestFixture]
public class #SCRIPTNAME# : ServerObjectTest
{
    public override async Task Run()
    {
    }
}
";

        [MenuItem("Assets/Create/Game Plumbing Framework/ServerObject Test", priority = 97)]
        private static void CreateServerObjectTestScript()
        {
            var d = Path.GetDirectoryName(ServerObjectTestTemplatePath);
            if (!Directory.Exists(d))
            {
                Directory.CreateDirectory(d);
            }

            File.WriteAllText(ServerObjectTestTemplatePath, ServerObjectTestTemplate);
            // The test template gets the same #SCRIPTNAME# replacement, naming the fixture class
            // after the file.
            ProjectWindowUtil.CreateScriptAssetFromTemplateFile(ServerObjectTestTemplatePath, "ServerObject_test.cs");
        }
	}
}
