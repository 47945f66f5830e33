// Stand-in for the host program's SDK (LpSdk, LpCore, LpAction): the host is not rebuilt, so this
// holds only the members the plug-ins call, with the host's part played by stubs/Host.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LpAction;

namespace LpSdk
{
    /// <summary>An action plug-in as the host lists, configures, checks and runs it.</summary>
    public interface IActionPlugin
    {
        string PluginName { get; }
        bool SuportHTTP { get; }
        string CheckAction(List<VariableInfo> varInfo, PluginAction plugin);
        UserControl CreateUI(PluginAction plugin);
        string DoAction(IDocument doc, List<VariableInfo> varInfo, PluginAction plugin);
    }

    /// <summary>The host's open document, handed to DoAction.</summary>
    public interface IDocument
    {
    }

    /// <summary>One host variable: a text, a number (counter) or a text list.</summary>
    public class VariableInfo
    {
        public string VariableName = "";
        public Enum.VariableType VariableType;
        public string VariableStr = "";
        public int VariableInt;
        public List<string> VariableList = new List<string>();
        public bool ReadOnly;
    }

    /// <summary>The host's dialogs that a plug-in's panel opens.</summary>
    public static class UI
    {
        /// <summary>The variable picker: answers the names the user picked. Set by the host.</summary>
        public static Func<bool, bool, bool, bool, bool, List<string>> ShowSelectVariableFrm;
    }
}

namespace LpSdk.Enum
{
    /// <summary>Variable kinds; String, Int and List are other names of Text, Number and TextList.</summary>
    public enum VariableType
    {
        Text,
        Number,
        TextList,
        String = Text,
        Int = Number,
        List = TextList
    }
}

namespace LpCore
{
    public static class Common
    {
        /// <summary>The host's plug-ins folder, ending with a separator.</summary>
        public static string PluginsDir = AppDomain.CurrentDomain.BaseDirectory;
    }
}

namespace LpAction
{
    /// <summary>One configured plug-in action; PluginTag holds its settings, "" when new.</summary>
    public class PluginAction
    {
        public string PluginTag = "";
    }
}
