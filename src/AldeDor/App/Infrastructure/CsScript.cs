/*
 * Runs C# source as a Roslyn script with a fixed set of assembly references and namespace imports,
 * passing one string in through a globals object. Both entry points build the same options, store
 * the argument in one static ScriptGlobals instance shared by every run, and return the script's
 * result. An empty source or any compile or run exception is logged and yields null instead of
 * being rethrown.
 */
using Common;
using System;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp;
using System.IO;

namespace App.Infrastructure
{
    /// <summary>
    /// Globals type: its public members are visible to the script as top-level names, so a script
    /// reads its input simply as Arg.
    /// </summary>
    public class ScriptGlobals
    {
        public object Arg { get; set; }
        public ScriptGlobals() { }
    }
    public class CsScript
    {
        private static ScriptGlobals _Arg = new ScriptGlobals();
        /// <summary>
        /// Edit this list to make another assembly's types reachable from scripts; to use them
        /// without a namespace prefix the namespace must also be in _Imports.
        /// </summary>
        private static string[] _References = new string[] {
            "System",
            "System.IO",
            "System.IO.Compression",
            "System.Threading",
            "System.Linq",
            "System.Text",
            "Microsoft.CSharp",
            "Newtonsoft.Json","Newtonsoft.Json.Linq",
            "AldeDor",
        };
        /// <summary>名前の参照を読み込んだアセンブリにする (Mono は名前だけの参照を解決しない)。アセンブリでない名前は除く</summary>
        private static IEnumerable<System.Reflection.Assembly> _ReferencedAssemblies => _References
            .Select(n => { try { return System.Reflection.Assembly.Load(n); } catch { return null; } }).Where(a => a != null)!;
        /// <summary>
        /// Added as using directives for every script, including this application's own namespaces
        /// so scripts can call CsHelper directly.
        /// </summary>
        private static string[] _Imports = new string[] {
            "System",
            "System.Collections.Generic",
            "System.Diagnostics",
            "System.Dynamic",
            "System.IO",
            "System.IO.Compression",
            "System.Linq",
            "System.Text",
            "System.Text.RegularExpressions",
            "System.Threading",
            "System.Threading.Tasks",
            "Newtonsoft.Json","Newtonsoft.Json.Linq",
            "App","App.Infrastructure",
            "Common",
        };
        public static async Task<object> RunScriptAsync(string path, string arg)
        {
            // Read outside the try block, so a missing or unreadable file throws to the caller
            // instead of being logged and returning null.
            var script = File.ReadAllText(path);
            if (string.IsNullOrEmpty(script))
            {
                _ = SdLog.Err("[CsScript] Script is empty or null.");
                return null;
            }

            try
            {
                // ✅ 正確設定參考與命名空間
                var scriptOptions = ScriptOptions.Default
                .WithReferences(_ReferencedAssemblies) // 變數
                .WithImports(_Imports).
                WithLanguageVersion(LanguageVersion.Latest);

                // Set right before the run on the shared static globals; another run started
                // meanwhile overwrites it.
                _Arg.Arg = arg;

                var result = await CSharpScript.RunAsync(
                  script,
                  options: scriptOptions,
                  globals: _Arg
                  );

                // The value the script yields through a trailing expression or return statement;
                // null when it yields none.
                return result.ReturnValue;
            }
            catch (Exception ex)
            {
                _ = SdLog.Err("[CsScript] Error executing script: " + ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Same steps as RunScriptAsync, but takes the source text itself instead of a file path.
        /// </summary>
        public static async Task<object> RunCsScriptAsync(string script, string arg)
        {
            if (string.IsNullOrEmpty(script))
            {
                _ = SdLog.Err("[CsScript] Script is empty or null.");
                return null;
            }

            try
            {
                // ✅ 正確設定參考與命名空間
                var scriptOptions = ScriptOptions.Default
                .WithReferences(_ReferencedAssemblies) // 變數
                .WithImports(_Imports).
                WithLanguageVersion(LanguageVersion.Latest);

                _Arg.Arg = arg;

                var result = await CSharpScript.RunAsync(
                  script,
                  options: scriptOptions,
                  globals: _Arg
                  );

                return result.ReturnValue;
            }
            catch (Exception ex)
            {
                _ = SdLog.Err("[CsScript] Error executing script: " + ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
        }
    }
}
