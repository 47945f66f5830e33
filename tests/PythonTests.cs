/*
 * Runs the shared jobs against the Python plug-in and checks how it finds python.exe. Each wrapped
 * script takes its one argument as the path of a payload file when such a file exists, and as the
 * payload itself otherwise. It URL-decodes the payload and loads it as JSON into the dict v. After
 * running the body, it prints v as JSON, which is how the answer reaches the plug-in.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LpAction;
using LpSdk;
using LpSdk.Enum;
using Xunit;

public class PythonTests : PluginJobs
{
    protected override IActionPlugin Plugin { get { return new PythonPlugin.Python(); } }
    protected override string Ext { get { return ".py"; } }
    protected override string ConfigMessage { get { return "请先完成Python插件配置"; } }
    protected override string Script(string body)
    {
        return "import sys, os, json, urllib.parse\na = sys.argv[1]\n"
            + "v = json.loads(urllib.parse.unquote_plus(open(a).read() if os.path.isfile(a) else a))\n"
            + body + "\nprint(json.dumps(v))";
    }
    protected override string JobBody { get { return "v['T'] += '!'; v['N'] *= 2; v['L'] = '|' + v['L'][3:] + '|z'; v['R'] = 'changed'"; } }
    protected override string LengthBody { get { return "v['T'] = str(len(v['T']))"; } }
    protected override string EchoListBody { get { return "v['T'] = v['L']; v['L'] = v['L'][2:]"; } }

    [Fact]
    public void PanelShowsThePythonFoundOnPath()
    {
        using (Control ui = Plugin.CreateUI(new PluginAction()))
        {
            string found = Get<Label>(ui, "lbPythonPathTips").Text;
            Assert.EndsWith("python.exe", found);
            Assert.True(File.Exists(found));
            Assert.Equal(found, PythonPlugin.Python.PythonExePath);
        }
    }

    [Fact]
    public void CheckRefusesWhenNoPythonIsOnPathAndFindsAFolderWithoutTrailingSeparator()
    {
        Write("job", "");
        string path = Environment.GetEnvironmentVariable("Path");
        try
        {
            // Path is process-wide, so the finally block restores it. Clearing the static
            // PythonExePath drops any earlier find.
            Environment.SetEnvironmentVariable("Path", "/nowhere/");
            PythonPlugin.Python.PythonExePath = "";
            Assert.Equal("本机未安装Python环境或未配置Python 系统环境变量！", Check(Action("job", "T")));
            // TrimEnd strips separators only at the end of the whole string, that is, from the
            // last folder listed.
            Environment.SetEnvironmentVariable("Path", "/nowhere;" + path.TrimEnd('/', '\\'));
            Assert.Null(Check(Action("job", "T")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("Path", path);
        }
    }

    [Fact]
    public void NoOutputAndATextAnsweredAsANumberAreReported()
    {
        VariableInfo t = Var("T", VariableType.Text, "hi");
        // Written without the wrapper, so the script prints nothing.
        File.WriteAllText(dir + "silent.py", "pass");
        Exception e = Assert.Throws<Exception>(() => Run("silent", t));
        Assert.StartsWith("Python脚本错误", e.Message);
        Write("number", "v['T'] = 5");
        e = Assert.Throws<Exception>(() => Run("number", t));
        Assert.Equal("您使用的Python插件存在语法或其它问题:{\"T\": 5}", e.Message);
        // After a failed answer T still holds "hi", since nothing is written back.
        Assert.Equal("hi", t.VariableStr);
    }
}
