/*
 * Runs a user PHP script as an action step, passing chosen variables in and writing its results
 * back. The action's JSON tag gives the script name under the plugins folder and the names of the
 * variables to send. CheckAction validates that setup, and DoAction resolves the names against the
 * live variables before calling DoPHPPlugin. That method serializes the values in PHP's format and
 * starts php.exe with Interface.php as the entry script. It reads the process output back as a
 * PHP-serialized table and assigns each entry to a writable variable of the same name, with text
 * lists travelling as one string whose separator ListToString picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LpSdk;
using LpCore;
using LpAction;
using System.IO;
using Lv;
using Lv.PHP;
using System.Collections;
using System.Diagnostics;
using System.Web;

namespace PHPPlugin
{
    public class PHP : IActionPlugin
    {
        #region IActionPlugin 成员
        string IActionPlugin.PluginName
        {
            get { return "PHP插件"; }
        }
        bool IActionPlugin.SuportHTTP
        {
            get { return false; }
        }
        /// <summary>
        /// Returns null when the configuration is usable, otherwise a message; the script file must
        /// exist and at least one variable must be selected.
        /// </summary>
        string IActionPlugin.CheckAction(List<VariableInfo> varInfo, PluginAction plugin)
        {
            if (string.IsNullOrEmpty(plugin.PluginTag))
                return "请先完成PHP插件配置";
            Config cfg = LitJson.JsonMapper.ToObject<Config>(plugin.PluginTag);
            string phpfilename = Common.PluginsDir + cfg.FileName + ".php";
            if (!File.Exists(phpfilename))
            {
                return "找不到插件:" + phpfilename;
            }
            if (cfg.VarList.Count <= 0)
                return "请先完成PHP插件配置";
            return null;
        }
        UserControl IActionPlugin.CreateUI(PluginAction plugin)
        {
            return new PHPUI(plugin);
        }
        string IActionPlugin.DoAction(IDocument doc, List<VariableInfo> varInfo, PluginAction plugin)
        {
            Config cfg = LitJson.JsonMapper.ToObject<Config>(plugin.PluginTag);
            List<VariableInfo> setVarInfo = new List<VariableInfo>();
            // Order follows the configured list; names with no matching variable are dropped
            // silently, and a name listed twice is added twice, which makes Hashtable.Add in
            // DoPHPPlugin throw.
            foreach (string sv in cfg.VarList)
            {
                VariableInfo v = varInfo.FirstOrDefault(u => u.VariableName == sv);
                if (v != null)
                    setVarInfo.Add(v);
            }
            // The full variable list is passed so the script's output may set any writable
            // variable, not only the ones sent in.
            DoPHPPlugin(varInfo, setVarInfo, Common.PluginsDir + cfg.FileName + ".php");
            return "PHP插件:" + cfg.FileName + "执行成功！";
        }
        #endregion

        #region DoPHPPlugin
        private static void DoPHPPlugin(List<VariableInfo> varInfo, List<VariableInfo> setVarInfo, string phpfile)
        {
            Hashtable proper = new Hashtable();
            foreach (VariableInfo v in setVarInfo)
            {
                // Variables of any other type are not sent to the script.
                switch (v.VariableType)
                {
                    case LpSdk.Enum.VariableType.Text:
                        proper.Add(v.VariableName, v.VariableStr);
                        break;
                    case LpSdk.Enum.VariableType.Number:
                        proper.Add(v.VariableName, v.VariableInt);
                        break;
                    case LpSdk.Enum.VariableType.TextList:
                        string lst = ListToString(v.VariableList);
                        proper.Add(v.VariableName, lst);
                        break;
                }
            }
            string encode = Encoding.UTF8.GetString(PHPSerializer.Serialize(proper, Encoding.UTF8));
            proper.Clear();
            string workdir = AppDomain.CurrentDomain.BaseDirectory + "RunTime\\PHP\\";
            //封包
            phpfile = HttpUtility.UrlEncode(phpfile, Encoding.UTF8);
            encode = HttpUtility.UrlEncode(encode, Encoding.UTF8);
            string arg = "-c \"" + workdir + "php.ini\" \"Interface.php\" \"" + phpfile + "\"";
            string tempfile = null;
            // The limit counts the whole command line; over it, the last argument becomes the path
            // of a temp file holding the payload instead of the payload itself.
            if (arg.Length + encode.Length > 30000)//长参数会导致PHP启动失败
            {
                tempfile = Path.GetTempFileName();
                IO.SaveFile(tempfile, encode, Encoding.UTF8);
                arg += " \"" + tempfile + "\"";
            }
            else
                arg += " \"" + encode + "\"";
            //执行
            encode = Lv.Process.StartProcess(workdir + "php.exe", workdir, arg, ProcessWindowStyle.Hidden, Encoding.UTF8);
            //清理临时文件
            try
            {
                // Deletion errors are ignored, so a leftover temp file does not stop the script's
                // output from being applied.
                if (tempfile != null)
                {
                    if (File.Exists(tempfile))
                        File.Delete(tempfile);
                }
            }
            catch
            {
                
            }
            //解包
            try
            {
                // The output must unserialize to a Hashtable; any other shape fails the cast below
                // and ends in the outer catch.
                object obj = PHPSerializer.UnSerialize(Encoding.UTF8.GetBytes(encode), Encoding.UTF8);
                Hashtable hash = new Hashtable();
                try
                {
                    hash = (Hashtable)obj;
                }
                catch(Exception exp)
                {
                    throw exp;
                }
                foreach (DictionaryEntry kv in hash)
                {
                    //获取键
                    string key = kv.Key.ToString();
                    string value = "";
                    if (kv.Value != null)
                        value = kv.Value.ToString();
                    // Keys with no matching name, or naming a read-only variable, are skipped.
                    VariableInfo v = varInfo.Find(a => a.VariableName == key && a.ReadOnly == false);
                    if (v != null)
                    {
                        switch (v.VariableType)
                        {
                            case LpSdk.Enum.VariableType.Text:
                                v.VariableStr = value;
                                break;
                            case LpSdk.Enum.VariableType.Number:
                                // Non-numeric output for a number variable becomes 0 rather than
                                // an error.
                                if (CheckInput.IsNum(value))
                                    v.VariableInt = int.Parse(value);
                                else
                                    v.VariableInt = 0;
                                break;
                            case LpSdk.Enum.VariableType.TextList:
                                // The first character is taken as the separator: "|a|b" loses it
                                // to become "a|b" and splits into a and b; an empty value gives an
                                // empty list.
                                if (value == "")
                                    v.VariableList = new List<string>();
                                else
                                    v.VariableList = value.Substring(1, value.Length - 1).Split(value[0]).ToList();
                                break;
                        }
                    }
                }
                hash.Clear();
            }
            catch (Exception exp)
            {
                // Empty output rethrows the original error; otherwise the trimmed output is put in
                // the message, since it holds whatever the script printed instead of serialized
                // data.
                if(string.IsNullOrEmpty(encode))
                    throw exp;
                else
                    throw new Exception("您使用的PHP插件存在语法或其它问题:" + encode.Trim());
            }
        }

        /// <summary>
        /// Joins the items with the first candidate character that no item contains, prefixed by
        /// "^~" and that character; e.g. ["a|b","c"] skips '|' and gives "^~,a|b,c". An empty list
        /// gives "^~|". Throws if every one of the 21 candidates appears in some item.
        /// </summary>
        private static string ListToString(List<string> lst)
        {
            var sep = new char[] { '|', ',', ':', ';', '~', '@', '#', '$', '%', '^', '&', '*', '/', '<', '>', '.', '-', '+', ')', '(', '=' };
            foreach (char c in sep)
            {
                bool conta = false;
                foreach (string s in lst)
                {
                    if (s.Contains(c))
                    {
                        conta = true;
                        break;
                    }
                }
                if (!conta)
                {
                    return "^~" + c.ToString() + string.Join(c.ToString(), lst);
                }
            }
            throw new Exception("列表变量解析成文本失败");
        }
        
        #endregion
    }
}
