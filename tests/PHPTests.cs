/*
 * Runs the shared plug-in jobs against the PHP plug-in, whose scripts are plain PHP after an
 * opening tag and change the host variables through the $vars array. One more test covers a number
 * answered as text, and output the script prints itself.
 */
using System;
using LpSdk;
using LpSdk.Enum;
using Xunit;

public class PHPTests : PluginJobs
{
    protected override IActionPlugin Plugin { get { return new PHPPlugin.PHP(); } }
    protected override string Ext { get { return ".php"; } }
    protected override string ConfigMessage { get { return "请先完成PHP插件配置"; } }
    protected override string Script(string body) { return "<?php\n" + body; }
    protected override string JobBody { get { return "$vars['T'] .= '!'; $vars['N'] *= 2; $vars['L'] = '|' . substr($vars['L'], 3) . '|z'; $vars['R'] = 'changed';"; } }
    protected override string LengthBody { get { return "$vars['T'] = (string)strlen($vars['T']);"; } }
    protected override string EchoListBody { get { return "$vars['T'] = $vars['L']; $vars['L'] = substr($vars['L'], 2);"; } }

    [Fact]
    public void ANonNumericNumberBecomesZeroAndStrayOutputIsReported()
    {
        VariableInfo n = Var("N", VariableType.Number, 5);
        Write("text", "$vars['N'] = 'abc';");
        Run("text", n);
        Assert.Equal(0, n.VariableInt);
        Write("echo", "echo 'oops';");
        // n holds 0 here from the first run. The echoed text is quoted right after the fixed
        // prefix.
        Exception e = Assert.Throws<Exception>(() => Run("echo", n));
        Assert.StartsWith("您使用的PHP插件存在语法或其它问题:oops", e.Message);
    }
}
