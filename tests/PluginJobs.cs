/*
 * Runs the same jobs against any IActionPlugin. A subclass names the plug-in, its script extension
 * and its configuration message, wraps a body into a runnable script, and supplies three bodies.
 * xUnit builds a new instance for each test, so every test gets its own random temp folder; the
 * constructor makes it the host's plug-ins folder, and Dispose deletes it with its contents.
 * Actions are built as JSON tags and variables as VariableInfo objects, then sent through
 * CreateUI, CheckAction or DoAction as the host calls them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LpAction;
using LpCore;
using LpSdk;
using LpSdk.Enum;
using Xunit;

/// <summary>
/// The jobs both plug-ins share, run for each through IActionPlugin as the host calls it, with
/// scripts written into a fresh plug-ins folder.
/// </summary>
public abstract class PluginJobs : IDisposable
{
    protected abstract IActionPlugin Plugin { get; }
    protected abstract string Ext { get; }
    protected abstract string ConfigMessage { get; }
    protected abstract string Script(string body);
    // T gets '!', N doubles, L gets "z" after its items, R is read-only and left alone.
    protected abstract string JobBody { get; }
    // T becomes its own length, as text.
    protected abstract string LengthBody { get; }
    // T gets the list as sent; L goes back with the separator it came with.
    protected abstract string EchoListBody { get; }

    protected readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;

    protected PluginJobs()
    {
        Directory.CreateDirectory(dir);
        Common.PluginsDir = dir;
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    protected void Write(string name, string body)
    {
        File.WriteAllText(dir + name + Ext, Script(body));
    }

    protected static PluginAction Action(string file, params string[] vars)
    {
        return new PluginAction { PluginTag = LitJson.JsonMapper.ToJson(new Hashtable { { "FileName", file }, { "VarList", vars } }) };
    }

    protected static VariableInfo Var(string name, VariableType type, object value, bool readOnly = false)
    {
        VariableInfo v = new VariableInfo { VariableName = name, VariableType = type, ReadOnly = readOnly };
        if (type == VariableType.Text)
            v.VariableStr = (string)value;
        else if (type == VariableType.Number)
            v.VariableInt = (int)value;
        else
            v.VariableList = ((string[])value).ToList();
        return v;
    }

    protected string Run(string file, params VariableInfo[] vars)
    {
        return Plugin.DoAction(null, vars.ToList(), Action(file, vars.Select(v => v.VariableName).ToArray()));
    }

    protected string Check(PluginAction action)
    {
        return Plugin.CheckAction(new List<VariableInfo>(), action);
    }

    protected static T Get<T>(Control ui, string field)
    {
        // Reads a private field of the panel by name. A renamed field makes GetField answer null,
        // and the test fails with a NullReferenceException.
        return (T)ui.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ui);
    }

    // Raises the control's Click event as a mouse click does.
    protected static void Click(Control ui, string field)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<Control>(ui, field), new object[] { EventArgs.Empty });
    }

    [Fact]
    public void PanelListsScriptsPicksVariablesOnceRemovesOneAndRestoresTheTag()
    {
        Write("a", "");
        Write("b", "");
        File.WriteAllText(dir + "c.txt", "");
        UI.ShowSelectVariableFrm = (text, number, list, x, y) => new List<string> { "T", "N" };
        PluginAction action = new PluginAction();
        using (Control ui = Plugin.CreateUI(action))
        {
            ComboBox files = Get<ComboBox>(ui, "cbPluginName");
            Assert.Equal(new[] { "a", "b" }, files.Items.Cast<string>().OrderBy(s => s));
            Click(ui, "select1");
            Click(ui, "select1");
            Assert.Equal(new[] { "T", "N" }, Get<ListBox>(ui, "lbVarList").Items.Cast<string>());
            Get<ListBox>(ui, "lbVarList").SelectedItem = "T";
            Click(ui, "btnRemove");
            // Choosing a, then b, ends on b with a real change whatever GetFiles listed first, so
            // the handler saves once more with b.
            files.SelectedItem = "a";
            files.SelectedItem = "b";
        }
        // FileType comes from the plug-in's own settings object. The list holds only N because T
        // was removed before the last save.
        string tag = "{\"FileType\":0,\"FileName\":\"b\",\"VarList\":[\"N\"]}";
        Assert.Equal(tag, action.PluginTag);
        using (Control ui = Plugin.CreateUI(action))
        {
            Assert.Equal("b", Get<ComboBox>(ui, "cbPluginName").SelectedItem);
            Assert.Equal(new[] { "N" }, Get<ListBox>(ui, "lbVarList").Items.Cast<string>());
        }
        // Unchanged because restoring neither saves the first listed script nor empties VarList;
        // either would have rewritten the tag.
        Assert.Equal(tag, action.PluginTag);
    }

    [Fact]
    public void CheckRefusesAnUnfinishedActionAndPassesAGoodOne()
    {
        // The four checks in turn: an empty tag, a script that does not exist (reported with its
        // full path), a script with no variables, and a finished action, which answers null.
        Assert.Equal(ConfigMessage, Check(new PluginAction()));
        Assert.Equal("找不到插件:" + dir + "job" + Ext, Check(Action("job", "T")));
        Write("job", "");
        Assert.Equal(ConfigMessage, Check(Action("job")));
        Assert.Null(Check(Action("job", "T")));
    }

    [Fact]
    public void RunHandsTheVariablesToTheScriptAndWritesItsAnswerBack()
    {
        Write("job", JobBody);
        VariableInfo t = Var("T", VariableType.Text, "你好"), n = Var("N", VariableType.Number, 21);
        // Non-ASCII text in T checks that such characters survive the trip to the script and back.
        VariableInfo l = Var("L", VariableType.TextList, new[] { "a", "b" }), r = Var("R", VariableType.Text, "keep", true);
        Assert.Equal(Plugin.PluginName + ":job执行成功！", Run("job", t, n, l, r));
        Assert.Equal("你好!", t.VariableStr);
        Assert.Equal(42, n.VariableInt);
        Assert.Equal(new[] { "a", "b", "z" }, l.VariableList);
        Assert.Equal("keep", r.VariableStr);
    }

    [Fact]
    public void ALongPayloadGoesThroughATempFile()
    {
        Write("length", LengthBody);
        // 30,000 characters, meant to force the temp-file route. The script answers the length it
        // received, so any loss shows as a smaller number.
        VariableInfo t = Var("T", VariableType.Text, new string('x', 30000));
        Run("length", t);
        Assert.Equal("30000", t.VariableStr);
    }

    [Fact]
    public void ListItemsHoldingTheSeparatorAreSentWithTheNextOne()
    {
        Write("echo", EchoListBody);
        VariableInfo t = Var("T", VariableType.Text, ""), l = Var("L", VariableType.TextList, new[] { "a|b", "c" });
        Run("echo", t, l);
        // The list ["a|b", "c"] arrives as "^~,a|b,c": a two-character head, the separator, then
        // the items joined by it, with ',' in place of the usual '|' because an item holds '|'.
        // The answer ",a|b,c" starts with its separator, and splitting on it gives the same two
        // items.
        Assert.Equal("^~,a|b,c", t.VariableStr);
        Assert.Equal(new[] { "a|b", "c" }, l.VariableList);
    }
}
