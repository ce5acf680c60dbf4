/*
 * Draws an IMGUI panel for rebinding vehicle actions on keyboard and gamepad, and saves the
 * choices. Update decides visibility (toggle key or pause), picks the vehicle type being edited
 * and, while a capture is pending, polls devices for the next press. OnGUI lays out one row per
 * action and starts captures or resets from mouse clicks. Binds go through VehicleKeybinds at seat
 * -1 and also to a Unity PlayerPrefs copy. The two callbacks share state only through instance
 * fields such as waiting, waitingAction and waitingPad.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    /// <summary>
    /// Only one instance is kept; any later instance destroys its own GameObject in Awake.
    /// </summary>
    public class VehicleKeybindOverlay : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and read by the static ClearAll.
        /// </summary>
        public static VehicleKeybindOverlay Instance;

        // =====================================================================
        // 本地化 helper（简写）
        // =====================================================================
        private static string L(string key) { return Localization.T(key); }

        // =====================================================================
        // 状态
        // =====================================================================
        private bool showing = false;
        private bool stylesReady = false;
        /// <summary>
        /// Rebuilt by BuildStyles whenever the UI scale changes; these stay null until the first
        /// OnGUI call.
        /// </summary>
        private GUIStyle styleTitle, styleRow, styleSmall, styleBtn, styleBtnActive, styleHeader;

        /// <summary>
        /// Starting at -1 forces the first style build, since any real scale is at least 0.65.
        /// </summary>
        private float lastScale = -1f;

        // 面板位置（默认 -1 屏幕居中）
        private float panelPX = -1f, panelPY = -1f;

        // 拖拽状态
        private bool dragging = false;
        /// <summary>
        /// These hold the mouse and panel positions at drag start; the panel then moves by the
        /// mouse delta from these.
        /// </summary>
        private Vector2 dragMouseStart;
        private Vector2 dragPanelStart;

        // 捕获输入状态
        private int ignoreCaptureFrames = 0;
        /// <summary>
        /// waiting marks a pending capture, waitingAction holds the base action name, and
        /// waitingPad chooses whether the _Pad variant is stored.
        /// </summary>
        private bool waiting = false;
        private string waitingAction = null;
        private bool waitingPad = false;

        // 当前要显示/编辑的载具类型（驾驶时自动取当前座驾）
        private Vector2 scrollPos = Vector2.zero;
        /// <summary>
        /// Holds the vehicle class name whose bindings are shown; "veh" is used whenever no class
        /// name is known.
        /// </summary>
        private string editingVehType = "veh";

        // 手动打开标记
        private bool manualShowing = false;

        // 用户自选开关键（有默认）
        private KeyCode overlayToggleKey = KeyCode.F10;

        // 折叠按钮状态（折叠 Keybind 主面板）
        private bool showPanel = true;

        // =====================================================================
        // 偏好存储
        // =====================================================================
        private const string PREF_X = "Zenvovan_VehicleKeybindOverlay_PX";
        private const string PREF_Y = "Zenvovan_VehicleKeybindOverlay_PY";
        /// <summary>
        /// Remembers the last vehicle type the player sat in, so the panel can still edit it on
        /// foot.
        /// </summary>
        private const string PREF_LAST_VEH_TYPE = "Zenvovan_VW_LastVehType";

        // =====================================================================
        // 动作名
        // =====================================================================
        private const string ACT_FIRE       = "Key";                // 机枪开火
        private const string ACT_AMMO        = "AmmoSwitchKey";          // 切换弹种
        private const string ACT_CAMERA     = "CameraToggle";            // 相机切换
        private const string ACT_FREELOOK    = "FreeLookToggle";        // 自由视角
        private const string ACT_TVOL        = "TVOLToggle";            // TVOL 界面
        private const string ACT_YAW_LEFT   = "YawLeft";                   // 左转
        private const string ACT_YAW_RIGHT  = "YawRight";                 // 右转

        // 手柄按键在配置里追加 _Pad 后缀
        private const string PAD_SUFFIX = "_Pad";

        // =====================================================================
        // 生命周期
        // =====================================================================
        private void Awake()
        {
            // A second overlay destroys its own GameObject and stops, leaving the first one as
            // Instance.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // -1 means no saved position, which OnGUI treats as horizontally centred at a default
            // height.
            try { panelPX = SdPlayerPrefs.GetFloat(PREF_X, -1f); panelPY = SdPlayerPrefs.GetFloat(PREF_Y, -1f); }
            catch { panelPX = panelPY = -1f; }
            try { editingVehType = SdPlayerPrefs.GetString(PREF_LAST_VEH_TYPE, "veh"); }
            catch { editingVehType = "veh"; }
        }

        /// <summary>
        /// 游戏重载（换存档 / 回主菜单）时把显示与捕获状态清掉，
        /// 防止 showing/waiting 这些状态带到下个存档。
        /// 不清 panelPX/Y（玩家自己拖过的面板位置应保留）以及按键绑定。
        /// </summary>
        public static void ClearAll()
        {
            // Exceptions are swallowed so that a reload path calling this is not interrupted by
            // it.
            try
            {
                if (Instance != null)
                {
                    Instance.showing = false;
                    Instance.waiting = false;
                    Instance.ignoreCaptureFrames = 0;
                }
            }
            catch { }
        }

        // =====================================================================
        // Update：捕获按键事件 + Esc / 开关键
        // =====================================================================
        private void Update()
        {
            bool togglePressed = false;
            // Input reads are wrapped so that an exception from the input system counts as "not
            // pressed".
            try { togglePressed = Input.GetKeyDown(overlayToggleKey); } catch { togglePressed = false; }

            bool escKey = false;
            try { escKey = Input.GetKeyDown(KeyCode.Escape); } catch { escKey = false; }

            // ---------- 暂停菜单打开时也显示 ----------
            bool paused = IsPauseMenuOpen();

            // 开关键切 manualShowing。在任何时刻生效
            if (togglePressed) manualShowing = !manualShowing;
            // An open pause menu forces the panel on regardless of manualShowing; leaving the
            // pause hides it again unless the toggle is on.
            showing = paused || manualShowing;

            if (!showing)
            {
                // 关闭时清掉等待态，避免下次打开仍处于捕获
                waiting = false;
                dragging = false;
                ignoreCaptureFrames = 0;
                // Returning here skips the vehicle lookup and key capture entirely while the panel
                // is hidden.
                return;
            }

            // =========================================================
            // 总是编辑当前座驾的类型，并记录 last vehicle type，
            // 下车时用它兜底。
            // =========================================================
            try
            {
                World w = GameManager.Instance?.World;
                EntityPlayerLocal p = w?.GetPrimaryPlayer();
                EntityVehicle veh = p?.AttachedToEntity as EntityVehicle;
                if (veh != null)
                {
                    // While seated, the vehicle's class name is edited and saved as the last type
                    // on every frame the panel is open.
                    editingVehType = veh.EntityClass?.entityClassName ?? "veh";
                    SdPlayerPrefs.SetString(PREF_LAST_VEH_TYPE, editingVehType);
                    SdPlayerPrefs.Save();
                }
                else
                {
                    // On foot, the last saved type is reused, so the most recent vehicle's
                    // bindings stay editable.
                    editingVehType = SdPlayerPrefs.GetString(PREF_LAST_VEH_TYPE, editingVehType ?? "veh");
                    if (string.IsNullOrEmpty(editingVehType)) editingVehType = "veh";
                }
            }
            catch { if (string.IsNullOrEmpty(editingVehType)) editingVehType = "veh"; }

            if (waiting)
            {
                // Escape cancels the capture without binding anything, and it is checked before
                // the frame delay.
                if (escKey)
                {
                    waiting = false;
                    ignoreCaptureFrames = 0;
                    return;
                }

                // Skips the frames right after the right-click that started the capture;
                // DrawBindButton sets 2.
                if (ignoreCaptureFrames > 0)
                {
                    ignoreCaptureFrames--;
                    return;
                }

                if (waitingPad)
                {
                    // Polls KeyCode values 330 to 349, which are JoystickButton0 to
                    // JoystickButton19, the same range IsJoystickKey covers. The first one pressed
                    // is stored under the action name plus the _Pad suffix.
                    for (int i = 0; i <= 19; i++)
                    {
                        KeyCode joy = (KeyCode)(330 + i);
                        if (Input.GetKeyDown(joy))
                        {
                            SetBind(waitingAction + PAD_SUFFIX, joy);
                            waiting = false;
                            return;
                        }
                    }
                }
                else
                {
                    // Keyboard capture walks every KeyCode and takes the first one pressed,
                    // skipping None and the generic joystick buttons.
                    foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
                    {
                        if (kc == KeyCode.None) continue;
                        if (IsJoystickKey(kc)) continue;
                        if (IsMouseKey(kc))
                        {
                            // Right mouse is what starts a capture, so it is never accepted as a
                            // binding.
                            if (kc == KeyCode.Mouse1) continue;
                            if (ignoreCaptureFrames > 0) continue;
                        }
                        if (Input.GetKeyDown(kc))
                        {
                            // Stored under the bare action name, for example "TVOLToggle", unlike
                            // pad binds, which get "_Pad" appended.
                            SetBind(waitingAction, kc);
                            waiting = false;
                            return;
                        }
                    }
                }
            }
        }

        // =====================================================================
        // GUI
        // =====================================================================
        private void OnGUI()
        {
            // When hidden, nothing is drawn, which matches Update's early return.
            if (!showing) return;

            // ---------- UI 缩放 ----------
            float gsScale = 1f;
            try { gsScale = GamePrefs.GetFloat(EnumGamePrefs.OptionsUiScale); }
            catch { }
            // Example: a 1440 px screen height with UI scale 1 gives 1.33, while 540 px with scale
            // 1 gives 0.5, which is raised to the 0.65 minimum.
            float uiScale = Mathf.Clamp(Screen.height / 1080f * gsScale, 0.65f, 2f);

            // Styles copy GUI.skin, which Unity only allows inside OnGUI, so they are built here
            // rather than in Awake.
            if (!stylesReady || Mathf.Abs(uiScale - lastScale) > 0.001f)
                BuildStyles(uiScale);

            float s = uiScale;

            // ---------- 查找当前载具，用于"是否在车内"的显示 ----------
            EntityVehicle curVeh = null;
            try
            {
                World w = GameManager.Instance?.World;
                EntityPlayerLocal p = w?.GetPrimaryPlayer();
                curVeh = p?.AttachedToEntity as EntityVehicle;
            }
            catch { }

            // ---------- 主面板位置/尺寸 ----------
            float panelW = 660f * s + 200f;
            // At s = 1 the panel is 860 by 420. Each size is cut so 40 px of width and 60 px of
            // height stay free on screen, with 200 px as the floor.
            float panelH = 420f * s;
            float maxW = Mathf.Max(200f, Screen.width  - 40f);
            float maxH = Mathf.Max(200f, Screen.height - 60f);
            if (panelW > maxW) panelW = maxW;
            if (panelH > maxH) panelH = maxH;

            // Saved coordinates are clamped again on every call, so the whole panel stays on
            // screen after a resolution change.
            float px = panelPX < 0f ? (Screen.width - panelW) * 0.5f : panelPX;
            float py = panelPY < 0f ? 110f * s : panelPY;
            px = Mathf.Clamp(px, 0f, Mathf.Max(0f, Screen.width  - panelW));
            py = Mathf.Clamp(py, 0f, Mathf.Max(0f, Screen.height - panelH));

            Rect panelRect = new Rect(px, py, panelW, panelH);

            float dragHeight = 26f * s;
            Rect dragBar = new Rect(panelRect.x, panelRect.y, panelRect.width, dragHeight);

            // ==================================================
            // ◀▶ 主面板折叠按钮（点击隐藏整个 KEYBIND 主面板）
            // ==================================================
            int btnSize = Mathf.RoundToInt(18f * s);
            int pad = Mathf.RoundToInt(4f * s);

            // 折叠按钮位置：
            //   showPanel=true  → 主面板顶部居中（collapseRect）
            //   showPanel=false → 屏幕左侧独立 ▸ 按钮（collapseBtn）
            Rect toggleRect = new Rect(panelRect.x + pad, panelRect.y + pad, btnSize, btnSize);
            Rect collapseRect = new Rect(panelRect.x + (panelRect.width - btnSize) * 0.5f, panelRect.y + pad, btnSize, btnSize);
            // In the collapsed state, the button sits at the screen's left edge but keeps the
            // panel's vertical position.
            Rect collapseBtn = new Rect(pad, panelRect.y + pad, btnSize, btnSize);

            // 渲染正确的折叠按钮
            if (showPanel)
                DrawPanelToggleButton(collapseRect, ref showPanel);
            else
            {
                // 折叠状态：只画一个小按钮提示"点这里展开"
                Color oldC = GUI.backgroundColor;
                GUI.backgroundColor = new Color(0f, 0f, 0f, 0.75f);
                GUI.Box(collapseBtn, "");
                GUI.backgroundColor = oldC;
                // This style is created on every OnGUI call while collapsed, because it is not one
                // of the cached styles.
                GUIStyle mini = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(14f * s) };
                mini.normal.textColor = Color.yellow;
                if (GUI.Button(collapseBtn, "\u25B8", mini))  // ▸
                    showPanel = true;
            }

            // ---------- 拖拽区确定 ----------
            Rect toggleR = showPanel ? collapseRect : collapseBtn;

            // ---------- 折叠判定 ----------
            if (!showPanel)
                return;

            // ---------- 绘制背景 ----------
            GUI.Box(panelRect, "");
            // This point is reached only when the panel is expanded. The drag bar is a separate
            // box over the top 26*s px, and HandleDrag ignores presses on the collapse button
            // inside it.
            GUI.Box(dragBar, "");

            // ---------- 处理拖拽 ----------
            HandleDrag(panelRect, dragBar, toggleR);

            GUILayout.BeginArea(new Rect(panelRect.x + 12, panelRect.y + 8, panelRect.width - 24, panelRect.height - 16));
            // The scroll view lets the rows overflow the clamped panel height.
            scrollPos = GUILayout.BeginScrollView(scrollPos, GUILayout.Width(panelRect.width - 24), GUILayout.Height(panelRect.height - 16));

            GUILayout.Label(L("VK_TITLE"), styleTitle);
            string scope = curVeh != null ? L("VK_IN_VEHICLE") : L("VK_ON_FOOT");
            // VK_EDITING receives the vehicle type as {0} and the in-vehicle or on-foot text as
            // {1}.
            GUILayout.Label(string.Format(L("VK_EDITING"), editingVehType, scope), styleSmall);

            // ---------- 当前操作提示 ----------
            if (waiting)
            {
                string devLabel = waitingPad ? L("VK_DEV_PAD") : L("VK_DEV_KB");
                string what     = GetActionLabel(waitingAction);
                GUILayout.Label(string.Format(L("VK_WAITING"), devLabel, what), styleRow);
            }
            else
            {
                GUILayout.Label(L("VK_HELP_CLICK"), styleRow);
            }

            GUILayout.Space(10);

            // ---------- 全局按键绑定 ----------
            GUILayout.Label(L("VK_GLOBAL_HEADER"), styleHeader);
            GUILayout.Label(L("VK_GLOBAL_SUB"), styleSmall);
            GUILayout.Space(6f);

            // ---------- 收集 GUI 布局所需的"从 Seat0 XML 读出来的默认值" ----------
            VW_SeatConfig cfgForDefaults = curVeh != null
                ? GetSeatCfgFromVehicle(curVeh, 0)
                : VW_SeatConfig.Parse("");

            // Keyboard defaults for fire and ammo come from the current vehicle's VW_Seat0
            // property. On foot, a config parsed from an empty string is passed instead, along
            // with the hard-coded keys.
            KeyCode defFire = GetFallbackFromSeat(ACT_FIRE, cfgForDefaults, KeyCode.Mouse0);
            KeyCode defAmmo  = GetFallbackFromSeat(ACT_AMMO,  cfgForDefaults, KeyCode.LeftAlt);

            // Gamepad defaults, and the keyboard defaults of the other rows, are fixed here rather
            // than read from the seat config.
            KeyCode defFirePad     = KeyCode.JoystickButton5;
            KeyCode defAmmoPad     = KeyCode.JoystickButton2;
            KeyCode defCamPad      = KeyCode.JoystickButton3;
            KeyCode defFree        = KeyCode.None;                       // 自由视角无手柄
            KeyCode defTVOLPad     = KeyCode.JoystickButton1;
            KeyCode defYawLeftPad  = KeyCode.JoystickButton4;
            KeyCode defYawRightPad = KeyCode.JoystickButton5;

            // 计算内部 innerW：为 "tag + 绑定 + (def XXX)" 整行预留可用宽度
            float lbl = 16f * s;
            // innerW is the panel width minus the 12 px side margins and a 16*s label allowance.
            // DrawActionRow shrinks its columns when innerW is below their ideal total.
            float innerW = panelRect.width - 24f - lbl;

            DrawActionRow(L("VK_ROW_FIRE"), ACT_FIRE,       defFire, defFirePad, s, innerW);
            DrawActionRow(L("VK_ROW_AMMO"), ACT_AMMO,        defAmmo, defAmmoPad, s, innerW);
            DrawActionRow(L("VK_ROW_CAMERA"), ACT_CAMERA,     KeyCode.K, defCamPad, s, innerW);
            DrawActionRow(L("VK_ROW_FREELOOK"), ACT_FREELOOK,   KeyCode.None, defFree, s, innerW);
            DrawActionRow(L("VK_ROW_TVOL"), ACT_TVOL,       KeyCode.T, defTVOLPad, s, innerW);
            DrawActionRow(L("VK_ROW_YAWLEFT"), ACT_YAW_LEFT,  KeyCode.Q, defYawLeftPad, s, innerW);
            DrawActionRow(L("VK_ROW_YAWRIGHT"), ACT_YAW_RIGHT, KeyCode.R, defYawRightPad, s, innerW);

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // ===========================================================================
        // 一行映射：键盘 tag + 绑定 + 手柄 tag + 绑定
        // 内部按可用宽度等比缩放每个元素，避免窗口窄时挤压按钮
        // ===========================================================================
        private void DrawActionRow(string label, string action, KeyCode kbFallback, KeyCode padFallback, float uiScale, float innerWidth)
        {
            // Bindings are read at seat -1, the same seat that SetBind and the reset click write
            // to.
            KeyCode kb  = VehicleKeybinds.GetKey(editingVehType, -1,
                                action,         kbFallback);
            KeyCode pad = VehicleKeybinds.GetKey(editingVehType, -1,
                                action + PAD_SUFFIX, padFallback);

            // 理想（按钮们用最大宽度时）的总占位：kb(210) + pad(120) + gap(10) + def(160)*2
            float defKb = 210f * uiScale;
            float defDef = 160f * uiScale;
            float gap = 10f * uiScale;
            float defPad = 120f * uiScale;
            float fullW = defKb + defPad + gap + defDef * 2f;

            float kbW = defKb;
            float defW = defDef;
            float padGap = gap;
            float padW = defPad;
            // Example at s = 1 with innerWidth 500: fullW is 660, so uiWidth = 500 - (8 + 80 + 60)
            // = 352. That gives kbW = 80 + 352*210/650 ≈ 194 and padW = min(60 + 352*120/650 ≈
            // 125, 120) = 120. The default pair gets 352*320/650 ≈ 173, so defW ≈ 87.
            if (innerWidth < fullW)
            {
                // 按比例缩小到至少保持按钮不变得比文字还窄的最小值
                float minKb = 80f * uiScale;
                float minDef = 80f * uiScale;
                float minPad = 60f * uiScale;
                // 留出最小 gap
                padGap = 8f * uiScale;
                float uiWidth = innerWidth - (padGap + minKb + minPad);
                // 确保至少能放下两个 minDef
                uiWidth = Mathf.Max(uiWidth, minDef * 2f);
                // 按各自理想宽度的比例分配
                float ratioKb = defKb / (defKb + defPad + defDef * 2f);
                float ratioPad = defPad / (defKb + defPad + defDef * 2f);
                float ratioDef = (defDef * 2f) / (defKb + defPad + defDef * 2f);
                kbW = Mathf.Clamp(minKb + uiWidth * ratioKb, minKb, defKb);
                padW = Mathf.Clamp(minPad + uiWidth * ratioPad, minPad, defPad);
                float pairDef = Mathf.Clamp(uiWidth * ratioDef, minDef * 2f, defDef * 2f);
                defW = pairDef / 2f;
            }

            GUILayout.BeginHorizontal();

            // action 名 label
            GUILayout.Label(label, styleRow, GUILayout.Width(kbW));

            // 键盘绑定按钮
            DrawBindButton(L("VK_TAG_KB"), action, false,
                           kb, kbFallback, defW, padW);

            GUILayout.Space(padGap);

            // 手柄绑定按钮
            DrawBindButton(L("VK_TAG_PAD"), action, true,
                           pad, padFallback, defW, padW);

            GUILayout.EndHorizontal();

            // 固定高度锚点，防止 ScrollView 把多行挤压/跳动
            GUILayout.Label(string.Empty, styleSmall, GUILayout.Width(0f));
            // The spacing scales with the UI so that rows keep their proportions.
            GUILayout.Space(6 * uiScale);
        }

        /// <summary>
        /// Draws one binding button plus its default label; width sizes the button rect and
        /// defWidth sizes the label. Clicks are read from the raw event before GUI.Button is drawn
        /// and are consumed with Use, so the button's own return value is not needed.
        /// </summary>
        private void DrawBindButton(string tag, string action, bool isPad,
                                     KeyCode current, KeyCode fallback,
                                     float width, float defWidth)
        {
            string storeName = isPad ? action + PAD_SUFFIX : action;
            // Only the button that matches both the pending action and the pending device shows
            // the waiting state.
            bool isWaiting = waiting && waitingAction == action && waitingPad == isPad;
            string curLabel = isWaiting ? L("VK_BTN_WAIT") : current.ToString();
            GUIStyle bs = isWaiting ? styleBtnActive : styleBtn;

            // The height is a fixed 24 px, regardless of the UI scale.
            Rect r = GUILayoutUtility.GetRect(width, 24f);

            // 点击拦截：右键 → 开始捕获；左键 → 恢复默认
            if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
            {
                if (Event.current.button == 1)
                {
                    waiting = true;
                    waitingAction = action;
                    waitingPad = isPad;
                    // Update skips the next two frames before it starts polling for a key.
                    ignoreCaptureFrames = 2;
                    Event.current.Use();
                }
                else if (Event.current.button == 0)
                {
                    // A left click restores the row's default in both stores; for pad buttons, the
                    // stored name carries "_Pad".
                    VehicleKeybinds.ClearKey(editingVehType, -1, storeName, fallback);
                    SaveSharedPref(editingVehType, storeName, fallback);
                    Event.current.Use();
                }
            }

            GUI.Button(r, tag + ": " + curLabel, bs);
            // VK_DEF receives the fallback key as {0}.
            GUILayout.Label(string.Format(L("VK_DEF"), fallback), styleSmall, GUILayout.Width(defWidth));
        }

        // =====================================================================
        // 工具
        // =====================================================================
        private static string GetActionLabel(string action)
        {
            // Unknown names are shown as they are rather than failing.
            switch (action)
            {
                case ACT_FIRE:        return L("VK_ROW_FIRE");
                case ACT_AMMO:          return L("VK_ROW_AMMO");
                case ACT_CAMERA:      return L("VK_ROW_CAMERA");
                case ACT_FREELOOK:      return L("VK_ROW_FREELOOK");
                case ACT_TVOL:          return L("VK_ROW_TVOL");
                case ACT_YAW_LEFT:    return L("VK_ROW_YAWLEFT");
                case ACT_YAW_RIGHT:     return L("VK_ROW_YAWRIGHT");
                default: return action;
            }
        }

        /// <summary>
        /// actionStore already includes any _Pad suffix.
        /// </summary>
        private void SetBind(string actionStore, KeyCode kc)
        {
            VehicleKeybinds.SetKey(editingVehType, -1, actionStore, kc);
            SaveSharedPref(editingVehType, actionStore, kc);
        }

        private void BuildStyles(float s)
        {
            // The ready flag and scale are recorded first; OnGUI compares lastScale with the
            // current scale to decide when to rebuild.
            stylesReady = true;
            lastScale = s;
            styleTitle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(18 * s),
                fontStyle = FontStyle.Bold
            };
            styleHeader = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(13 * s),
                fontStyle = FontStyle.Bold
            };
            styleRow = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(13 * s)
            };
            styleSmall = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(11 * s),
                normal = { textColor = new Color(0.85f, 0.85f, 0.85f, 1f) }
            };
            styleBtn = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(12 * s)
            };
            // Copies the button style so that the active variant differs only in its yellow text.
            styleBtnActive = new GUIStyle(styleBtn);
            styleBtnActive.normal.textColor = Color.yellow;
        }

        /// <summary>
        /// This is a second copy under a "ZenvovanKB_" key in Unity PlayerPrefs, separate from the
        /// SdPlayerPrefs store that VehicleKeybinds reads.
        /// </summary>
        private static void SaveSharedPref(string vehType, string action, KeyCode kc)
        {
            if (string.IsNullOrEmpty(vehType)) vehType = "veh";
            // Example: vehType "veh", action "Key_Pad" and JoystickButton5 store the text
            // "JoystickButton5" under "ZenvovanKB_veh_Key_Pad".
            PlayerPrefs.SetString("ZenvovanKB_" + vehType + "_" + action, kc.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A left press on the bar, outside the collapse button, starts a drag and records the
        /// start positions. MouseDrag then moves the panel by the mouse delta, and releasing the
        /// button saves the position. Each handled event is consumed so that controls underneath do
        /// not react.
        /// </summary>
        private void HandleDrag(Rect panel, Rect bar, Rect toggleRect)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(e.mousePosition))
            {
                if (toggleRect.Contains(e.mousePosition))
                {
                    // 让 GUI.Button 处理
                    return;
                }
            }
            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(e.mousePosition))
            {
                dragging = true;
                dragMouseStart = e.mousePosition;
                dragPanelStart = new Vector2(panel.x, panel.y);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0)
            {
                if (dragging)
                {
                    dragging = false;
                    SavePos(panelPX, panelPY);
                    e.Use();
                }
            }
            else if (dragging && e.type == EventType.MouseDrag)
            {
                Vector2 d = e.mousePosition - dragMouseStart;
                panelPX = dragPanelStart.x + d.x;
                panelPY = dragPanelStart.y + d.y;
                // The saved corner may sit as close as 50 px to the right or bottom edge; OnGUI
                // still clamps the drawn rect so the whole panel fits.
                panelPX = Mathf.Clamp(panelPX, 0f, Screen.width  - 50);
                panelPY = Mathf.Clamp(panelPY, 0f, Screen.height - 50);
                e.Use();
            }
        }

        /// <summary>
        /// Failures are swallowed; in that case the dragged position is only kept in the fields for
        /// this session.
        /// </summary>
        private void SavePos(float x, float y)
        {
            try
            {
                SdPlayerPrefs.SetFloat(PREF_X, x);
                SdPlayerPrefs.SetFloat(PREF_Y, y);
                SdPlayerPrefs.Save();
            }
            catch { }
        }

        // 折叠按钮：把整个"车辆按键设置中心 Keybind"面板折叠/展开。
        private void DrawPanelToggleButton(Rect r, ref bool visible)
        {
            // OnGUI only calls this with showPanel true, so the label shown is "◂"; clicking flips
            // the caller's flag through ref.
            string label = visible ? "◂" : "▸";
            Color oldC = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
            if (GUI.Button(r, label, styleBtn))
                visible = !visible;
            GUI.backgroundColor = oldC;
        }

        private static bool IsPauseMenuOpen()
        {
            if (GameManager.Instance != null && GameManager.Instance.IsPaused())
                return true;
            // A zero time scale also counts as paused, even when GameManager does not report a
            // pause.
            if (Mathf.Approximately(Time.timeScale, 0f))
                return true;
            return false;
        }

        private static bool IsMouseKey(KeyCode kc)
        {
            return kc == KeyCode.Mouse0 || kc == KeyCode.Mouse1 ||
                   kc == KeyCode.Mouse2 || kc == KeyCode.Mouse3 ||
                   kc == KeyCode.Mouse4 || kc == KeyCode.Mouse5 ||
                   kc == KeyCode.Mouse6;
        }

        private static bool IsJoystickKey(KeyCode kc)
        {
            // Covers only the generic JoystickButton codes, not the per-joystick ones.
            return kc >= KeyCode.JoystickButton0 && kc <= KeyCode.JoystickButton19;
        }

        private static VW_SeatConfig GetSeatCfgFromVehicle(EntityVehicle veh, int seat)
        {
            try
            {
                // Example: seat 0 reads the entity class property "VW_Seat0".
                string key = string.Format("VW_Seat{0}", seat);
                var dic = veh?.EntityClass?.Properties?.Values;
                if (dic != null && dic.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val))
                    return VW_SeatConfig.Parse(val);
            }
            catch { }
            // A missing, empty or unreadable property yields a config parsed from an empty string.
            return VW_SeatConfig.Parse("");
        }

        private static KeyCode GetFallbackFromSeat(string keyName, VW_SeatConfig cfg, KeyCode def)
        {
            // A null config, or a lookup that throws, yields def.
            try { if (cfg != null) return cfg.GetKey(keyName, def); }
            catch { }
            return def;
        }
    }
}
