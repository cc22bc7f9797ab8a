/*
 * Helpers for script sources. One writes script text to a file; the other uses regular expressions
 * to find the namespace that encloses the first class in that text.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace aqua.ProcessEngine.Ranorex.AgentLogic
{
    public class ProjectHelper
    {
        /// <summary>
        /// Creates the file or overwrites an existing one, joining the folder and file name with
        /// the platform separator.
        /// </summary>
        public static void WriteToFile(string _path, string _scriptFileName, string _scriptContent)
        {
            var filePath = string.Format("{0}{1}{2}", _path, Path.DirectorySeparatorChar, _scriptFileName);
            using (var sw = File.CreateText(filePath))
            {
                sw.Write(_scriptContent);
            }
        }

        public string FindNamespaceForClass(string _MainClassName, string _scriptContent)
        {
            var classNameRegEx = @"class\s+(.*)\s";
            var regexClassName = new Regex(classNameRegEx);
            var classMatch = regexClassName.Match(_scriptContent);
            if (classMatch == null) return null;

            var namespaceRegEx = @"namespace\s+(.*)\s";
            var regexNameSpace = new Regex(namespaceRegEx);
            // Only the text before the first class match is searched, and the last namespace found
            // there is returned. With no namespace, or no class match at all, the result is an
            // empty string.
            var allNamespaces = regexNameSpace.Matches(_scriptContent.Substring(0, classMatch.Index));
            if (allNamespaces.Count == 0) return "";

            var lastMatch = allNamespaces[allNamespaces.Count - 1];
            return lastMatch.Groups[1].Value;
        }
    }
}
