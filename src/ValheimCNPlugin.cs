/*
 * BepInEx entry point that binds the plugin's configuration, initializes the dictionary engine and
 * installs its Harmony patches, then drives the engine and patch modules each frame. Awake does
 * all of this inside one try: it binds config, initializes LocEngine, and applies attribute-tagged
 * patch classes one at a time. It then calls the explicit installers, starts the hang watchdog and
 * loads captured strings. Update sends a watchdog heartbeat, runs each module's per-frame tick and
 * drains, and times the frame. On quit it logs an attribution snapshot and saves captured strings.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimCN
{
    /// <summary>
    /// ValheimCN —— 英灵神殿（Valheim）第三方 MOD 整合汉化 + 信息面板汉化。
    /// 注册配置项、初始化词典引擎并安装各类 Harmony 补丁。
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Marsarah.MarsarahUI", BepInDependency.DependencyFlags.SoftDependency)]
    public class ValheimCNPlugin : BaseUnityPlugin
    {
        // ======================= 元数据 =======================
        public const string GUID = "Veldavia.ValheimCN";
        public const string NAME = "ValheimCN - 英灵汉化";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Assigned first in Awake; Log, Warn and Error do nothing until it is set.
        /// </summary>
        internal static ValheimCNPlugin Instance;
        internal static Harmony HarmonyInstance;

        // 配置
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<bool> CfgLoadingTips;
        internal static ConfigEntry<bool> CfgConfigDescriptions;
        internal static ConfigEntry<bool> CfgVerbose;
        internal static ConfigEntry<string> CfgDebugStrings;
        internal static ConfigEntry<bool> CfgShowPanelButton;
        internal static ConfigEntry<bool> CfgBridgeGameResources;
        internal static ConfigEntry<bool> CfgUnattributedFallback;
        internal static ConfigEntry<bool> CfgJotunnTakeover;
        internal static ConfigEntry<bool> CfgTokenBridge;
        internal static ConfigEntry<bool> CfgJotunnOfficialFill;
        internal static ConfigEntry<bool> CfgPointDirect;

        // 日志：默认静默，可通过配置「输出详细日志」开启
        internal static readonly bool QuietConsole = true;
        /// <summary>
        /// Log prints only when verbose output is on; in every other case, including before config
        /// is bound, QuietConsole keeps it muted.
        /// </summary>
        internal static bool InfoMuted => (CfgVerbose != null && CfgVerbose.Value) ? false : QuietConsole;

        void Awake()
        {
            Instance = this;

            try
            {
                // All entries are bound before LocEngine.Initialize and patch installation; the
                // whole sequence shares one try, so an exception stops every later step and is
                // logged as an initialization failure.
                CfgEnabled = Config.Bind("00 - 总开关", "启用汉化", true,
                    "关闭后本插件完全不介入，所有 MOD 保持英文原文。");
                CfgLoadingTips = Config.Bind("01 - 汉化范围", "汉化增强加载提示", true,
                    "MarsarahUI 的增强加载提示原本只在游戏语言为英文时生效。开启后，中文环境下也显示这些提示的中文版。");
                CfgConfigDescriptions = Config.Bind("01 - 汉化范围", "汉化配置文件说明", true,
                    "把各 MOD 的配置界面汉化：条目名、分组标题、候选项（如 Digital Clock），以及 cfg 文件里的说明文字。只改显示文字，不改键名，你已有的设置值不会丢。");
                CfgBridgeGameResources = Config.Bind("01 - 汉化范围", "桥接游戏原生资源名", true,
                    "自动把 MOD 直接复用的游戏资源 / 地点（如 AutoPOIMarker 的地图标记）的英文标识符，桥接到游戏官方中文名（prefab / 地点的本地化）。能减少手写词典量且用官方译名。仅整串精确匹配、非 English 才生效；若发现误翻可在 cfg 里关掉。");
                CfgUnattributedFallback = Config.Bind("01 - 汉化范围", "无归属时整串兜底", false,
                    "【默认关闭 · 2026-10-15 起】MOD 的物品名、建造名等显示在**游戏原版界面**里时（工艺合成列表、背包与悬停、地图标记），写文字的是游戏自己的代码，插件原本判断不出该问哪个 MOD 的词典 —— 旧做法是拿这条文字去所有已启用词典里「整串唯一命中」蒙一个译文（多种译文冲突就保持原文）。这本质是**猜**，作者写法千人千面，猜不可能全对。新做法：**不猜**。插件改为把「这条串 + 它唯一对应哪份词典」记进缺口清单，下次导出时直接回填到正确的那份词典 —— 补上之后由归属层精确命中，不再需要兜底。开启本项＝退回旧的猜测行为（过渡期万一某个 MOD 显示异常可临时打开）。");
                CfgTokenBridge = Config.Bind("01 - 汉化范围", "跨词典桥接 $token", true,
                    "【2026-10-15 新增】MOD 代码里的 $token（如 $mp_choice_light）会先经本插件替换再交给游戏展开。默认开启＝与旧行为一致：某份词典声明过的 token，任何 MOD（含原版/Jotunn 中间层）都能借用其译文。若两个 MOD 用了同名 token 且译法不同，插件会自动弃权保持英文。关掉后只有「token 名字与某份已加载词典同名」这一条路也切断 —— $token 只由发出它的 MOD 自己的词典解释，可彻底杜绝跨 MOD 寄生（代价：依赖他 MOD token 的界面会退回英文）。");
                CfgJotunnTakeover = Config.Bind("01 - 汉化范围", "接管 Jotunn MOD 语言表", true,
                    "很多 MOD 靠 Jotunn 提供多语言表，但 Jotunn 有个缺陷会让「MOD 自带中文」永远不生效：英文表先占住游戏语言表，随后整张中文表被拒。开启后，插件会在 MOD 语言加载完成后，把本插件词典的译文直接写进游戏语言表——既让本插件的汉化覆盖 MOD 自带中文，也让 MOD 自带的中文第一次真正显示出来。若发现某个 MOD 的界面被改坏，可关掉此项（关掉后回到「谁先占坑谁生效」的原状）。");
                CfgJotunnOfficialFill = Config.Bind("01 - 汉化范围", "补写 MOD 自带中文（未汉化部分）", true,
                    "接管 Jotunn 语言表时，本插件词典没有覆盖、而 MOD 自带中文有的条目，把 MOD 自带的中文写进游戏语言表（总比显示英文好）。关掉后只写本插件词典的译文，未覆盖的部分保持 MOD 原样（通常是英文）。");
                CfgVerbose = Config.Bind("02 - 调试", "输出详细日志", false,
                    "在 BepInEx 日志里打印每一条被替换的文本，以及**没有命中词典**的英文串（带控件名）。排查「词典里有、界面还是英文」时打开它。会让日志文件变大。");
                CfgDebugStrings = Config.Bind("02 - 调试", "调试串", "",
                    "逗号分隔的子串（如：Fehu,Max carry）。只对**包含其中任一子串**的文本输出「进入/返回」定点诊断日志（含换行、颜色标签等不可见字符的转义形态），与「输出详细日志」无关、开销极小。用于追踪个别串在管线里的真实形态；排查完清空即可。");
                CfgPointDirect = Config.Bind("01 - 汉化范围", "点级返回值直取", true,
                    "有一类文案的模板没有任何字面量锚（如附魔名的「X of Y」、花费的「Xx Y」、词缀值的「+N STR」），拼接后整串与模板不相等 ⇒ 串层通道结构上匹配不到，界面留英文。开启后，插件会把这些「串层无解」模板的宿主方法（产出文案的那个方法）找出来，在它的**返回值**处直接取完整串翻译 —— 归属与语境都由调用栈天然保证，不会误伤别的 MOD。若发现某个 MOD 的对白/数值显示异常，可关掉此项。");
                CfgShowPanelButton = Config.Bind("03 - 汉化界面", "主菜单显示汉化按钮", true,
                    "在游戏主菜单底部显示「英灵汉化」按钮，可以查看已汉化的 MOD、导出词典、查看打赏方式。");

                // 词典引擎初始化
                LocEngine.Initialize(Paths.ConfigPath, Logger);

                // The plugin GUID is the Harmony id, and this one instance is passed to every
                // installer below.
                HarmonyInstance = new Harmony(GUID);
                // 逐类应用本程序集里的 Harmony 补丁：一个类失败只跳过该类，其余补丁照常安装。
                PatchAllSafe(HarmonyInstance);

                // These installers run after the attribute-driven pass and receive the Harmony
                // instance explicitly.
                TextSetTextPatch.Apply(HarmonyInstance);
                GuiLabelPatch.Apply(HarmonyInstance);
                TextApiPatches.Apply(HarmonyInstance);
                ConfigSavePatch.Apply(HarmonyInstance);
                ConfigManagerPatches.Install(HarmonyInstance);
                WriteSideLedgerPatch.Install(HarmonyInstance);
                ProductionLedgerPatch.Install(HarmonyInstance);

                FaceHookInstaller.Install(HarmonyInstance);

                // quiet is false, so a first failed probe is logged once; the Jotunn tables may not be
                // loaded yet during Awake, and JotunnLocalizationTakeover.Tick retries every frame.
                JotunnLocalizationTakeover.Install(HarmonyInstance, quiet: false);
                PointDirectBridge.Install(HarmonyInstance);
                // The watchdog is handed the main thread; Update sends its heartbeat every frame.
                HangWatchdog.Start(Thread.CurrentThread);
                StringCapturer.Load();

                // Logged through Logger directly rather than Log, so it appears even while Log is
                // muted; with the master switch off it reports that instead of dictionary counts.
                Logger.LogInfo(CfgEnabled != null && !CfgEnabled.Value
                    ? $"{NAME} {VERSION} 已加载（「启用汉化」总开关＝关闭 ⇒ 当前不介入，界面保持原文）"
                    : $"{NAME} {VERSION} 已加载，词典 {LocEngine.DictCount} 份（另 {LocEngine.PendingDictCount} 份待其 MOD 加载后懒装），①层条目 {LocEngine.EntryCount} 条。");
                Log("[ValheimCN] 归属通道：" + LocEngine.AttributionSummary());
            }
            catch (Exception e)
            {
                Logger.LogError("ValheimCN 初始化失败：" + e);
            }
        }

        /// <summary>
        /// 退出时再记录一份归属通道快照，并保存捕获的字符串。
        /// </summary>
        void OnApplicationQuit()
        {
            // Each quit step has its own try, so a failing snapshot does not stop the captured
            // strings from being saved.
            try { Log("[ValheimCN] 归属通道（退出快照）：" + LocEngine.AttributionSummary()); }
            catch { /* ignore */ }
            try { StringCapturer.Save(); }
            catch { /* ignore */ }
        }

        /// <summary>
        /// 应用本插件程序集中全部 Harmony 补丁（[HarmonyPatch] 类），逐类容错。
        /// </summary>
        void PatchAllSafe(Harmony harmony)
        {
            int ok = 0, fail = 0;
            try
            {
                // If GetTypes throws, the outer catch logs it and the summary still reports the
                // counts reached so far.
                Type[] types = typeof(ValheimCNPlugin).Assembly.GetTypes();
                foreach (Type t in types)
                {
                    bool isPatch = false;
                    // Only types carrying a HarmonyPatch attribute, inherited ones included, are
                    // processed; every other type is skipped.
                    object[] attrs = t.GetCustomAttributes(typeof(HarmonyPatch), inherit: true);
                    if (attrs != null && attrs.Length > 0)
                    {
                        isPatch = true;
                    }
                    if (!isPatch)
                    {
                        continue;
                    }
                    try
                    {
                        // One processor per class confines an exception to that class, which is
                        // counted as a failure and logged by name.
                        new PatchClassProcessor(harmony, t).Patch();
                        ok++;
                    }
                    catch (Exception e)
                    {
                        fail++;
                        Logger.LogError("补丁类 " + t.Name + " 应用失败（已跳过，其余补丁不受影响）：" + e.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("枚举补丁类失败：" + ex.Message);
            }
            // The summary goes through Log, so it appears only with verbose logging on.
            Log("Harmony 补丁应用完成：成功 " + ok + " 类，失败 " + fail + " 类。");
        }

        /// <summary>
        /// 主线程入口：每帧驱动词典引擎与各补丁模块。
        /// </summary>
        void Update()
        {
            // 假死看门狗心跳
            HangWatchdog.Heartbeat();
            // 帧耗时采样
            long frameStart = PerfMeter.Now;
            // The heartbeat is sent before the try so the watchdog hears from this frame even when
            // later work throws; finally records frame time in every case.
            try
            {
                // Steps run in a fixed order; an exception in any step skips the steps after it
                // for this frame and is discarded without logging.
                LocEngine.Tick();
                ConfigManagerPatches.TryLateInstall();
                JotunnLocalizationTakeover.Tick();
                PointDirectBridge.Tick();
                FaceHookInstaller.Tick();
                // 配置文件面板：开关切到"开"的那一刻补一次全量重载（按钮文字等）
                bool cfgOn = (CfgConfigDescriptions != null && CfgConfigDescriptions.Value);
                // Only an off-to-on change requests a full reload; the flag starts true, so a
                // switch that is already on at startup does not trigger one.
                if (cfgOn && !_cfgSwitchWasOn) ConfigLocalizer.RequestAll();
                _cfgSwitchWasOn = cfgOn;
                // Drain runs every frame whatever the switch state.
                ConfigLocalizer.Drain();
                LocEngine.DrainPending();
            }
            catch (Exception)
            {
            }
            finally
            {
                PerfMeter.EndFrame(frameStart);
            }
        }

        // --- 配置文件面板汉化 ---
        bool _cfgSwitchWasOn = true;

        // ======================= 日志工具 =======================
        internal static void Log(string msg) { if (!InfoMuted) Instance?.Logger.LogInfo(msg); }
        /// <summary>
        /// Warn and Error bypass InfoMuted and always log once Instance is set.
        /// </summary>
        internal static void Warn(string msg) => Instance?.Logger.LogWarning(msg);
        internal static void Error(string msg) => Instance?.Logger.LogError(msg);
    }
}
