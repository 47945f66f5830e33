// Stand-in for the host program: a short example that loads one plug-in and does the host's part,
// listing it, showing its panel, checking and running its action.
//   mono Host.exe PLUGIN.dll [TAG] [Kind:Name=Value ...]
// Kind is Text, Number or TextList (items split on ','). Without TAG the panel opens in a window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LpAction;
using LpCore;
using LpSdk;
using LpSdk.Enum;

namespace Host
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string dll = Path.GetFullPath(args[0]);
            Type type = Assembly.LoadFrom(dll).GetTypes().First(t => typeof(IActionPlugin).IsAssignableFrom(t));
            IActionPlugin plugin = (IActionPlugin)Activator.CreateInstance(type);
            Console.WriteLine(plugin.PluginName + " SuportHTTP=" + plugin.SuportHTTP);
            // The host keeps the scripts in its plug-ins folder.
            Common.PluginsDir = Path.GetDirectoryName(dll) + Path.DirectorySeparatorChar;

            PluginAction action = new PluginAction();
            bool hasTag = args.Length > 1 && args[1].StartsWith("{");
            if (hasTag)
                action.PluginTag = args[1];
            List<VariableInfo> vars = new List<VariableInfo>();
            foreach (string arg in args.Skip(hasTag ? 2 : 1))
            {
                string kind = arg.Substring(0, arg.IndexOf(':'));
                string[] nameValue = arg.Substring(kind.Length + 1).Split(new[] { '=' }, 2);
                VariableInfo v = new VariableInfo();
                v.VariableName = nameValue[0];
                v.VariableType = (VariableType)System.Enum.Parse(typeof(VariableType), kind);
                if (v.VariableType == VariableType.Text)
                    v.VariableStr = nameValue[1];
                else if (v.VariableType == VariableType.Number)
                    v.VariableInt = int.Parse(nameValue[1]);
                else if (nameValue[1] != "")
                    v.VariableList = nameValue[1].Split(',').ToList();
                vars.Add(v);
            }
            UI.ShowSelectVariableFrm = (text, number, list, a, b) => vars.Select(v => v.VariableName).ToList();

            if (!hasTag)
            {
                Form form = new Form();
                form.Text = plugin.PluginName;
                UserControl panel = plugin.CreateUI(action);
                form.ClientSize = panel.Size;
                form.Controls.Add(panel);
                Application.Run(form);
                Console.WriteLine("Tag: " + action.PluginTag);
            }
            string error = plugin.CheckAction(vars, action);
            if (error != null)
            {
                Console.WriteLine(error);
                return 1;
            }
            try
            {
                Console.WriteLine(plugin.DoAction(null, vars, action));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            foreach (VariableInfo v in vars)
            {
                string value = v.VariableType == VariableType.Text ? v.VariableStr
                    : v.VariableType == VariableType.Number ? v.VariableInt.ToString() : string.Join(",", v.VariableList);
                Console.WriteLine(v.VariableName + " = " + value);
            }
            return 0;
        }
    }
}
