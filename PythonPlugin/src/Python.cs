/*
 * Runs a user-supplied Python script as a workflow action and exchanges variable values with it as
 * JSON. The action's stored tag deserializes into a Config that names a script under
 * Common.PluginsDir and the variables to send. DoAction resolves those names and hands them to
 * DoPyPlugin, which encodes them, starts the interpreter found by LoadPythonPath, and copies the
 * JSON the script returns back onto writable variables. PythonExePath is shared static state: the
 * static constructor fills it, CheckAction refreshes it, and DoAction uses whatever value it
 * currently holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LitJson;
using LpAction;
using LpCore;
using LpSdk;
using LpSdk.Enum;

namespace PythonPlugin
{
    public class Python : IActionPlugin
    {
        public static string PythonExePath;
        /// <summary>
        /// Runs LoadPythonPath once when the type is first used, so PythonExePath is set before any
        /// action runs; an empty string means no interpreter was found.
        /// </summary>
        static Python()
        {
            PythonExePath = "";
            LoadPythonPath();
        }

        //插件的名称，会显示在“添加动作”的对话框中
        string IActionPlugin.PluginName
        {
            get { return "Python插件"; }
        }

        //该插件是否支持HTTP服务器（FALSE：不允许在HTTP请求中使用该动作，可以避免一些安全问题；TRUE：允许在HTTP请求中使用该动作，但可能存在一定的安全隐患。）
        bool IActionPlugin.SuportHTTP
        {
            get { return false; }
        }

        //在保存项目时发生，用于检测动作配置是否存在问题；返回一个错误字符串可阻止项目保存和运行
        string IActionPlugin.CheckAction(List<VariableInfo> varInfo, PluginAction plugin)
        {
            // The Path variable is re-read at every check. The checks run in order, and the first
            // one that fails returns its message.
            LoadPythonPath();
            if (PythonExePath == "")
            {
                return "本机未安装Python环境或未配置Python 系统环境变量！";
            }

            if (string.IsNullOrEmpty(plugin.PluginTag))
            {
                return "请先完成Python插件配置";
            }

            // The script path is the plugins folder plus FileName plus ".py" with no separator
            // added, so Common.PluginsDir must end with one for the file to be found.
            Config config = JsonMapper.ToObject<Config>(plugin.PluginTag);
            string pyfile = Common.PluginsDir + config.FileName + ".py";
            if (!File.Exists(pyfile))
            {
                return "找不到插件:" + pyfile;
            }
            // An empty VarList fails the check, so a saved action sends at least one variable name
            // to the script.
            if (config.VarList.Count <= 0)
            {
                return "请先完成Python插件配置";
            }
            // Null means the action passed every check and the project may be saved.
            return null;
        }

        //创建插件动作配置界面；该界面的尺寸应保证能完全显示在界面上
        UserControl IActionPlugin.CreateUI(PluginAction plugin)
        {
            return new PythonUI(plugin);
        }

        //实现插件操作
        string IActionPlugin.DoAction(IDocument doc, List<VariableInfo> varInfo, PluginAction plugin)
        {
            Config config = JsonMapper.ToObject<Config>(plugin.PluginTag);
            // Names are looked up in VarList order. A name that matches no current variable is
            // skipped silently, and when several variables share a name the first one is taken.
            List<VariableInfo> inVar = new List<VariableInfo>();
            foreach (string item in config.VarList)
            {
                VariableInfo v = varInfo.FirstOrDefault(u => u.VariableName == item);
                if (v != null)
                {
                    inVar.Add(v);
                }
            }

            // All variables are passed along with the chosen inputs, because the script's reply
            // may set any variable that is not read-only, not just the inputs.
            DoPyPlugin(varInfo, inVar, Common.PluginsDir + config.FileName + ".py");

            return "Python插件:"+config.FileName + "执行成功！";
        }


        /// <summary>
        /// Python Plugin 调用处理函数
        /// </summary>
        /// <param name="varInfo">插件变量集合</param>
        /// <param name="setVarInfo">作为插件输入参数集合</param>
        /// <param name="pyfile">Py插件文件名\路径</param>
        private static void DoPyPlugin(List<VariableInfo> varInfo, List<VariableInfo> setVarInfo, string pyfile)
        {
            // Maps each input name to its value; only String, Int and List variables are sent, and
            // other types are left out. Hashtable.Add throws on a repeated key, so a name listed
            // twice in VarList fails here.
            Hashtable ht = new Hashtable();
            foreach (VariableInfo varItem in setVarInfo)
            {
                switch (varItem.VariableType)
                {
                    case VariableType.String:
                        ht.Add(varItem.VariableName, varItem.VariableStr);
                        break;
                    case VariableType.Int:
                        ht.Add(varItem.VariableName, varItem.VariableInt);
                        break;
                    case VariableType.List:
                        // Lists are sent as one delimited string built by ListToString rather than
                        // as a JSON array.
                        string varList = ListToString(varItem.VariableList);
                        ht.Add(varItem.VariableName, varList);
                        break;
                    default:
                        break;
                }
            }

            string paramJson = JsonMapper.ToJson(ht);

            //使用标准URLEncode编码（UTF8编码）后进行传输
            paramJson = System.Web.HttpUtility.UrlEncode(paramJson, Encoding.UTF8);
            string cmdtext = string.Format("\"{0}\"", pyfile);
            string paramFile=null;
            // Above 30000 characters, the encoded text is handed to Lv.IO.SaveFile under a new
            // temp file name, and the quoted file name is passed in its place. The script
            // therefore gets a single quoted argument that is either the encoded JSON or that
            // file's path.
            if (cmdtext.Length + paramJson.Length > 30000)//命令行有最大限制
            {
                paramFile = Path.GetTempFileName();
                Lv.IO.SaveFile(paramFile,paramJson,Encoding.UTF8);
                cmdtext += " \"" + paramFile + "\"";
            }
            else
            {
                cmdtext += " \"" + paramJson + "\"";
            }
            //执行Py文件
            string str = Lv.Process.StartProcess(PythonExePath,"", cmdtext, ProcessWindowStyle.Hidden,Encoding.UTF8);
           
          
            // An empty returned string counts as a script failure. The message includes the
            // interpreter path and the arguments.
            if (str=="")
            {
                throw new Exception("Python脚本错误" + PythonExePath+"\" " + cmdtext);
            }
            // Errors while deleting the temp parameter file are swallowed, so they cannot turn a
            // successful run into a failure.
            try
            {
                if (paramFile!=null && File.Exists(paramFile))
                {
                    File.Delete(paramFile);//删除参数文件
                }       
            }
            catch
            {    
            }
         

            try
            {
                // The returned string must parse as a JSON object whose keys are variable names;
                // keys that match no variable are ignored.
                JsonData jd = JsonMapper.ToObject(str);

                //将Py脚本处理的数据回传给LPA
                foreach (VariableInfo varItem in varInfo)
                {
                    // Read-only variables are never overwritten, even when the script returns
                    // their names.
                    if (!varItem.ReadOnly && jd.Keys.Contains(varItem.VariableName))
                    {
                        JsonData dVar = jd[varItem.VariableName];
                        if (dVar != null)
                        {
                            switch (varItem.VariableType)
                            {
                                case VariableType.String:
                                    if (dVar.IsString)
                                    {
                                        varItem.VariableStr = dVar.ToString();
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format("文本变量{0}被Py处理成非文本类型", varItem.VariableName));
                                    }
                                    break;
                                case VariableType.Int:
                                    if (dVar.IsInt)
                                    {
                                        // IsInt guards the type, and the value is then parsed from
                                        // its text form to get an int.
                                        varItem.VariableInt = int.Parse(dVar.ToString());
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format("计数器变量{0}被Py处理成非数字类型", varItem.VariableName));
                                    }
                                    break;
                                case VariableType.List:
                                    // A list comes back as text whose first character is the
                                    // separator. For example, "|a|b" drops its first character to
                                    // give "a|b", which splits on '|' into ["a", "b"]. A
                                    // non-string value is ignored without error.
                                    if (dVar.IsString)
                                    {
                                        string strList = dVar.ToString();
                                        //表示当前列表的值为《空》
                                        if (strList == "")
                                        {
                                            varItem.VariableList = new List<string>();
                                        }
                                        else
                                        {
                                            varItem.VariableList = strList.Substring(1, strList.Length - 1)
                                                .Split(strList[0]).ToList();
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Type mismatches and JSON parse failures both end here and are reported as one
                // message that includes the script's trimmed output.
                if (string.IsNullOrEmpty(str))
                {
                    throw ex;
                }
                throw new Exception("您使用的Python插件存在语法或其它问题:" + str.Trim());

            }
        }

        /// <summary>
        /// 将一个ULT文本数组转换成成Python列表字符串
        /// </summary>
        /// <param name="lst"></param>
        private static String ListToString(List<string> lst)
        {
            // Picks the first character, in this order, that occurs in no item and uses it to join
            // the list. For ["a,b", "c"], '|' is absent, giving "^~|a,b|c"; if an item contained
            // '|', ',' would be tried next. An empty list yields "^~|".
            char[] sep = { '|', ',', ':', ';', '~', '@', '#', '$', '%', '^', '&', '*', '/', '<', '>', '.', '-', '+', ')', '(', '=' };
            foreach (char c in sep)
            {
                bool haschar = false;
                foreach (string v in lst)
                {
                    if (v.Contains(c))
                    {
                        haschar = true;
                        break;
                    }
                }
                if (!haschar)
                {
                    return "^~" + c + String.Join(c.ToString(), lst);
                }
            }
            // Reached only when every candidate character appears in some item, so the list cannot
            // be encoded and the action fails.
            throw new Exception("列表变量解析成文本失败");
        }

        /// <summary>
        /// 得到Path路径环境变量中的Python路径下的Python.exe程序文件
        /// </summary>
        private static void LoadPythonPath()
        {
            // Entries are matched on "python" in any letter case. Because PythonExePath is not
            // cleared here, a value found on an earlier call stays when no entry now holds
            // python.exe.
            IList<string> pyPaths = Environment.GetEnvironmentVariable("Path").Split(';').Where(u => u.ToLower().Contains("python")).ToList();
            foreach (string item in pyPaths)
            {
                // A backslash is added to entries that lack one before "python.exe". When several
                // match, the last one wins.
                string exePath = item.TrimEnd('\\') + "\\python.exe";
                if (File.Exists(exePath))
                {
                    PythonExePath = exePath;
                }
            }

        }



       
    }
}
