/*
 * Compiles every .cs file in a plugin directory into an in-memory assembly. For each session key,
 * it then instantiates that assembly's direct AlgorForm subclasses and hosts them in a parent
 * control, grouping them into menu items by MenuStrip. Two Hashtables keyed by the session hash
 * hold all created plugins and the enabled ones; the mouse forwarding methods and Dispose walk the
 * enabled set. InitCompiler has to run before GetMenuItems, because GetMenuItems reads the
 * compiled assembly. Plugin controls raise the static Update event through update(), and the mean
 * and clamp helpers keep values in the 0 to 65535 range.
 */
using System;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace PluginsPack
{
    public class Util
    {
        /// <summary>
        /// Maps a session hash to a Collection&lt;AlgorForm&gt; of every plugin created for it.
        /// </summary>
        public static Hashtable plugins = new Hashtable();
        /// <summary>
        /// Maps a session hash to a Collection&lt;AlgorForm&gt; of the plugins currently enabled in
        /// it; AlgorForm's Enable box adds and removes entries.
        /// </summary>
        public static Hashtable PluginsEnabled = new Hashtable();
        /// <summary>
        /// Set by _InitCompiler; GetMenuItems reflects over its types.
        /// </summary>
        internal static Assembly asm;
        public static string PluginsDirectory = "";
        public static double Percent { get; set; }

        /// <summary>
        /// Raised with the changed control as sender and the session hash as argument.
        /// </summary>
        public static event EventHandler<int> Update;

        public static bool IsLinux
        {
            get {
                // Unix, MacOSX and 128 (Mono's older Unix value) are treated as Unix-like; anything
                // else is handled as Windows.
                PlatformID p = Environment.OSVersion.Platform;
                return (p == PlatformID.Unix) || (p == PlatformID.MacOSX) || ((int)p == 128);
            }
        }

        public static void InitCompiler(string dir)
        {
            _InitCompiler(dir);
        }

        /// <summary>
        /// Both the referenced assemblies of the calling assembly and that assembly itself are
        /// passed to the compiler, so plugin sources can use the same libraries and types. Failures
        /// are only written to the console.
        /// </summary>
        internal static void _InitCompiler(string dir)
        {
            try
            {
                if (!IsLinux)
                    dir = dir.Replace("/", @"\");
                PluginsDirectory = dir;
                CompilerParameters p = new CompilerParameters();
                var a = Assembly.GetCallingAssembly();
                foreach (AssemblyName name in a.GetReferencedAssemblies())
                {
                    p.ReferencedAssemblies.Add(Assembly.Load(name).Location);
                }
                var refAssem = (from refAsmName in a.GetReferencedAssemblies()
                                select Assembly.ReflectionOnlyLoad(refAsmName.FullName).Location).ToList();
                refAssem.Add(a.Location);
                p.ReferencedAssemblies.AddRange(refAssem.ToArray());

                // Builds a library with unsafe code allowed and optimisation on; GenerateInMemory
                // means no assembly file is kept.
                p.CompilerOptions = "/t:library /unsafe /optimize";
                p.GenerateInMemory = true;
                var c = new CSharpCodeProvider();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var files = Directory.GetFiles(dir, "*.cs");
                CompilerResults res = c.CompileAssemblyFromFile(p, files);
                if (res.Errors.Count > 0)
                {
                    string s = "";
                    for (int i = 0; i < res.Errors.Count; i++)
                    {
                        // Warnings also appear in Errors but are left out of the message.
                        if (!res.Errors[i].IsWarning)
                            s += "ERROR: at " + res.Errors[i].FileName + Environment.NewLine + res.Errors[i].Line + Environment.NewLine + res.Errors[i].ErrorText + Environment.NewLine;
                    }
                    // A dialog appears only when at least one real error exists. The plural title
                    // counts warnings too: one error and two warnings give a count of 3, hence
                    // "Errors".
                    if (s != string.Empty)
                        MessageBox.Show(s, "Error" + (res.Errors.Count > 1 ? "s" : "") + " evaluating plugins", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                asm = res.CompiledAssembly;
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        /// <summary>
        /// Must be called once per hash. A second call finds the key already present, and
        /// Hashtable.Add throws; the exception is logged and an empty array is returned.
        /// </summary>
        public static ToolStripMenuItem[] GetMenuItems(Control parent, int hash = -1)
        {
            Hashtable pluginsTable = new Hashtable();
            try
            {
                // The session's collections come first, so that a session gets them even when
                // no plug-in compiled.
                PluginsEnabled.Add(hash, new Collection<AlgorForm>());
                plugins.Add(hash, new Collection<AlgorForm>());
                var types = asm.GetTypes();
                foreach (var t in types)
                {
                    // Only direct subclasses qualify; a plugin derived from another plugin is
                    // skipped. A type that fails is reported and the others still load.
                    if (t.BaseType == typeof(AlgorForm))
                    try
                    {
                        // Each plugin needs a public constructor taking the hash as its single int
                        // argument; a type without one throws here and is skipped.
                        AlgorForm a = (AlgorForm)Activator.CreateInstance(t, hash);
                        a.update();
                        parent.Controls.Add(a);
                        // Registered only after update() and the add to parent have succeeded.
                        if (!((Collection<AlgorForm>)plugins[hash]).Contains(a))
                            ((Collection<AlgorForm>)plugins[hash]).Add(a);
                        if (!pluginsTable.ContainsKey(a.MenuStrip))
                        {
                            pluginsTable.Add(a.MenuStrip, new ToolStripMenuItem(a.MenuStrip));
                        }
                        ((ToolStripMenuItem)pluginsTable[a.MenuStrip]).DropDownItems.Add(a.Text, null, (x, e) =>
                        {
                            Util.ShowPlugin(parent, a);
                        });
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine(x.Message);
                    }
                }

            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
            // The array follows Hashtable enumeration order, not the order types were found.
            ToolStripMenuItem[] menuItems = new ToolStripMenuItem[pluginsTable.Count];
            pluginsTable.Values.CopyTo(menuItems, 0);
            return menuItems;
        }
        public static void update(object sender, int hash)
        {
            if (Update != null)
                Update(sender, hash);
        }

        /// <summary>
        /// Invoke runs the show on the thread that owns sender and blocks until it is done; if
        /// sender has no handle yet, nothing happens.
        /// </summary>
        internal static void ShowPlugin(object sender, AlgorForm plugin)
        {
            if (((Control)sender).IsHandleCreated)
            {
                ((Control)sender).Invoke(new MethodInvoker(() =>
                {
                    plugin.Show();
                    plugin.BringToFront();
                }));
            }
        }

        /// <summary>
        /// The empty catch hides an unknown hash and any plugin exception. A plugin that throws
        /// stops the plugins after it from getting the event; the other forwarders below behave the
        /// same way.
        /// </summary>
        public static void OnPreviewMouseDown(int hash, MouseEventArgs e)
        {
            try
            {
                foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
                {
                    plugin.OnPreviewMouseDown(e);
                }
            }
            catch { }
        }
        public static void OnPreviewMouseMove(int hash, MouseEventArgs e)
        {
            try {
                foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
                {
                    plugin.OnPreviewMouseMove(e);
                }
            }
            catch { }
        }
        public static void OnPreviewMouseUp(int hash, MouseEventArgs e)
        {
            try { 
                foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
                {
                    plugin.OnPreviewMouseUp(e);
                }
            }
            catch { }
        }
        public static void OnPreviewMouseHover(int hash, EventArgs e)
        {
            try {
                foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
                {
                    plugin.OnPreviewMouseHover(e);
                }
            }
            catch { }
        }
        public static void OnPreviewMouseLeave(int hash, EventArgs e)
        {
            try { 
                foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
                {
                    plugin.OnPreviewMouseLeave(e);
                }
            }
            catch { }
        }
        /// <summary>
        /// Matches the exact runtime type, so a subclass of type is not returned; null when none
        /// matches.
        /// </summary>
        public static AlgorForm GetPlugin(Type type, int hash)
        {
            foreach (AlgorForm plugin in (Collection<AlgorForm>)plugins[hash])
            {
                if (plugin.GetType() == type)
                    return plugin;
            }
            return null;
        }
        /// <summary>
        /// Only plugins enabled in this session are cleaned up and disposed, in the order cleanup,
        /// flag reset, dispose, Form.Dispose.
        /// </summary>
        public static void Dispose(int hash)
        {
            foreach (AlgorForm plugin in (Collection<AlgorForm>)PluginsEnabled[hash])
            {
                plugin.cleanup();
                plugin.enabled = false;
                plugin.dispose();
                plugin.Dispose();
            }
            plugins.Remove(hash);
        }

        /// <summary>
        /// Half-open bounds: x = w or y = h is outside.
        /// </summary>
        public static bool isInRange(int x, int y, int w, int h)
        {
            return x >= 0 && y >= 0 && x < w && y < h;
        }
        /// <summary>
        /// Running average that gives the new sample src a weight of 1/level. Example: src 100, dst
        /// 200, level 4 gives 200·3/4 + 100/4 = 175; level 1 returns src.
        /// </summary>
        public static int mean(int src, int dst, int level)
        {
            return (int)clamp((double)dst * (double)(level - 1) / level + (src / (double)level));
        }
        public static double mean(double src, double dst, int level)
        {
            // Inputs are clamped first, unlike the int overload, which clamps only the result.
            src = clamp(src);
            dst = clamp(dst);
            return clamp(dst * (level - 1) / level + src / level);
        }
        /// <summary>
        /// Limits a value to the 0 to 65535 range of an unsigned 16-bit sample.
        /// </summary>
        public static double clamp(double p)
        {
            return Math.Max(0, Math.Min(65535, p));
        }
    }
}
