/*
 * Draws an immediate-mode GUI overlay for the local player while they sit in a vehicle that
 * defines seats: an ammo and rack status line, guided-missile and autopilot toggle buttons, a row
 * of seat-switch buttons, and a separate camera-offset panel. Update decides each frame whether
 * anything should show. OnGUI rebuilds the whole layout from the screen height and the game's UI
 * scale, reads the seat's weapon setup from the vehicle's entity-class properties, and then draws
 * the panels. Panel positions are kept as fractions of the free screen space and saved through
 * SdPlayerPrefs, along with the camera offset, which is exposed through the static CameraOffset
 * property.
 */
using System;
using UnityEngine;

namespace ElreTix {
    /// <summary>
    /// MonoBehaviour that keeps one live instance. State lives in instance fields, and OnGUI reads
    /// it again on every call.
    /// </summary>
    public class VehicleSeatOverlay : MonoBehaviour {

        /// <summary>
        /// Set in Awake to the first instance that wakes. Later duplicates destroy their own
        /// GameObject, and OnDestroy clears the field only when the live instance goes away.
        /// </summary>
        public static VehicleSeatOverlay Instance;

        /// <summary>
        /// Caps how many seat buttons are drawn even when the vehicle defines more seats, which
        /// also caps the width of the seat row.
        /// </summary>
        public int maxSeats = 10;
        /// <summary>
        /// Sizes in pixels at a 1080-pixel-high screen with UI scale 1. OnGUI multiplies boxSize,
        /// boxPadding and margin by the clamped scale before use.
        /// </summary>
        public int boxSize = 58;
        public int boxPadding = 8;
        public int margin = 16;
        public bool showOccupantInitials = true;

        /// <summary>
        /// Only state 0 lets OnGUI draw. F7 flips between 0 and 1.
        /// </summary>
        private int f7State = 0;
        /// <summary>
        /// The scale the current GUIStyles were built for. EnsureStyles rebuilds them when the
        /// scale moves by 0.001 or more.
        /// </summary>
        private float lastStyleScale = -1f;
        /// <summary>
        /// Recomputed on every path through Update. It is true only while the player is attached to
        /// a vehicle other than a seat block that has at least one seat class.
        /// </summary>
        private bool showing;

        private bool stylesReady;
        private GUIStyle styleBtn;
        private GUIStyle styleBtnActive;
        private GUIStyle styleBtnBusy;
        private GUIStyle styleTitle;
        private GUIStyle styleSmall;
        private GUIStyle styleInitials;
        private GUIStyle styleApBtn;

        /// <summary>
        /// Preference keys. PREF_X and PREF_Y hold the seat panel fractions, the CAM keys hold the
        /// offset, its valid flag and the camera panel fractions.
        /// </summary>
        private const string PREF_X = "Zenvovan_VehicleSeatOverlay_PX";
        private const string PREF_Y = "Zenvovan_VehicleSeatOverlay_PY";
        private const string PREF_CAM_VALID = "Zenvovan_VehicleSeatOverlay_CamValid";
        private const string PREF_CAM_X     = "Zenvovan_VehicleSeatOverlay_CamX";
        private const string PREF_CAM_Y     = "Zenvovan_VehicleSeatOverlay_CamY";
        private const string PREF_CAM_Z     = "Zenvovan_VehicleSeatOverlay_CamZ";
        private const string PREF_CAM_PX    = "Zenvovan_VehicleSeatOverlay_CamPX";
        private const string PREF_CAM_PY    = "Zenvovan_VehicleSeatOverlay_CamPY";
        // Kamera-Offset in Metern; Default ist 0
        private Vector3 camOffsetInitial = Vector3.zero;
        /// <summary>
        /// Published copy of camOffset. Every path that changes camOffset assigns it again, and
        /// OnGUI reassigns it each call through ApplyCameraOffset.
        /// </summary>
        public static Vector3 CameraOffset { get; private set; }
        private Vector3 camOffset;
        /// <summary>
        /// True once camOffset has been loaded, adjusted, reset or applied, so ApplyCameraOffset
        /// stops forcing it to zero.
        /// </summary>
        private bool camOffsetInit;
        /// <summary>
        /// Each arrow click moves the offset by 0.05 along one axis. With limits of ±3.5 it takes
        /// 70 clicks to go from zero to a limit.
        /// </summary>
        private const float CamStep = 0.05f;
        private const float CamLimitX = 3.5f;
        private const float CamLimitY = 3.5f;
        private const float CamLimitZ = 3.5f;
        // ---- Panel position ----
        private float panelPX = -1f; // 0..1
        /// <summary>
        /// A negative fraction means no saved position. OnGUI then uses the default spot, which is
        /// centered horizontally near the bottom of the screen.
        /// </summary>
        private float panelPY = -1f; // 0..1
        private bool dragging;
        private Vector2 dragStartMouse;
        private Vector2 dragStartPanel;
        /// <summary>
        /// Camera panel fractions use the same negative-means-default rule, and their default is
        /// the bottom-right corner.
        /// </summary>
        private float camPanelPX = -1f;
        private float camPanelPY = -1f;
        private bool draggingCam;
        private Vector2 dragStartMouseCam;
        private Vector2 dragStartPanelCam;
        /// <summary>
        /// These visibility flags are not saved, so both panels start visible for each new
        /// instance.
        /// </summary>
        private bool showSeatPanel = true;
        private bool showCamPanel = true;

        /// <summary>
        /// Registers the singleton and loads saved state. Each preference read falls back to -1 for
        /// positions, so a missing key gives the default layout.
        /// </summary>
        void Awake() {
            if (Instance != null && Instance != this) {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Instance = this;
            try {
                panelPX = SdPlayerPrefs.GetFloat(PREF_X, -1f);
                panelPY = SdPlayerPrefs.GetFloat(PREF_Y, -1f);
                camPanelPX = SdPlayerPrefs.GetFloat(PREF_CAM_PX, -1f);
                camPanelPY = SdPlayerPrefs.GetFloat(PREF_CAM_PY, -1f);
                // The offset is loaded only when the valid flag was written by SaveCameraOffset.
                // Without the flag, camOffset stays zero until ApplyCameraOffset marks it
                // initialised.
                if (SdPlayerPrefs.GetFloat(PREF_CAM_VALID, 0f) > 0.5f) {
                    camOffset = new Vector3(
                        SdPlayerPrefs.GetFloat(PREF_CAM_X, 0f),
                        SdPlayerPrefs.GetFloat(PREF_CAM_Y, 0f),
                        SdPlayerPrefs.GetFloat(PREF_CAM_Z, 0f)
                    );
                    camOffsetInit = true;
                    CameraOffset = camOffset;
                }
            } catch {
                // On any exception only the seat panel fractions are reset. Camera values read
                // before the failure are kept.
                panelPX = panelPY = -1f;
            }
        }

        void OnDestroy() {
            // The identity check stops a destroyed duplicate from clearing the reference to the
            // live instance.
            try { if (Instance == this) Instance = null; } catch { }
        }
        
        /// <summary>
        /// Hides the overlay by clearing showing. Update assigns showing again on every call, so
        /// this lasts only until the next Update.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                if (Instance != null)
                {
                    Instance.showing = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks world, then primary player, then the attached vehicle. Any missing link hides the
        /// overlay for this frame.
        /// </summary>
        void Update() {
            World w = GameManager.Instance?.World;
            if (w is null) { showing = false; return; }
            EntityPlayerLocal lp = w.GetPrimaryPlayer();
            if (lp == null) { showing = false; return; }
            EntityVehicle veh = lp.AttachedToEntity as EntityVehicle;
            if (veh == null) { showing = false; return; }

            // Vehicles whose entity class is named "entityBlockSeat" never show the overlay.
            if (veh.EntityClass?.entityClassName == "entityBlockSeat") { showing = false; return; }

            showing = GetTotalSeatsFromVehicleXml(veh) > 0;
            // F7 toggles between two states, and OnGUI draws only in state 0, so one press hides
            // the overlay and the next press shows it again.
            if (Input.GetKeyDown(KeyCode.F7)) f7State = (f7State + 1) % 2;
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once for each GUI event. Layout is
        /// recomputed on every call so the rectangles used for input and for drawing match.
        /// </summary>
        void OnGUI() {
            if (!showing || f7State != 0) return;

            // Example: at a screen height of 1440 with UI scale 1, scale is 1.333 and box =
            // round(58 × 1.333) = 77. At a height of 720 with UI scale 0.8, the product 0.533 is
            // clamped up to 0.6.
            float uiScale = 1f;
            try { uiScale = GamePrefs.GetFloat(EnumGamePrefs.OptionsUiScale); } catch { uiScale = 1f; }
            float baseMul = Screen.height / 1080f;
            float scale = Mathf.Clamp(baseMul * uiScale, 0.6f, 2.0f);
            int box = Mathf.RoundToInt(boxSize * scale);
            int pad = Mathf.RoundToInt(boxPadding * scale);
            int mg = Mathf.RoundToInt(margin * scale);
            int titleH = Mathf.RoundToInt(18f * scale);
            int gap = Mathf.RoundToInt(4f * scale);

            EnsureStyles(scale);

            // The vehicle chain is looked up again because OnGUI does not rely on what Update
            // found.
            World w = GameManager.Instance?.World;
            if (w is null) return;
            EntityPlayerLocal lp = w.GetPrimaryPlayer();
            if (lp == null) return;
            EntityVehicle veh = lp.AttachedToEntity as EntityVehicle;
            if (veh == null) return;

            int total = GetTotalSeatsFromVehicleXml(veh);
            if (!(total > 0)) return;
            if (total > maxSeats) total = maxSeats;

            // Stays -1 when FindAttachSlot throws. TryGetSeatWeaponInfo then returns empty values,
            // and no seat button is marked as current.
            int curSeat = -1;
            try { curSeat = veh.FindAttachSlot(lp); } catch { }

            string ammoItemName;
            int rackSize;
            string weaponType;
            TryGetSeatWeaponInfo(veh, curSeat, out ammoItemName, out rackSize, out weaponType);

            // Ammo comes from the first source that succeeds: the machine-gun client info for this
            // seat, then the guided-missile client info for the vehicle, and last the count of the
            // configured item in the player's bag.
            int totalAmmo = 0;
            bool usedRackMatch = false;

            // Rack-aware match
            if (TryMatchWeaponAmmo(weaponType, "mg", veh.entityId, curSeat, ref ammoItemName, ref totalAmmo))
                usedRackMatch = true;

            if (!usedRackMatch && TryMatchGuidedMissileAmmo(weaponType, veh.entityId, ref ammoItemName, ref totalAmmo))
                usedRackMatch = true;

            // Fallback: bag count
            if (!usedRackMatch && !string.IsNullOrEmpty(ammoItemName)) {
                // When the item name is unknown (type 0) or the lookup throws, totalAmmo stays 0,
                // and the line still shows the configured name.
                try {
                    ItemValue iv = ItemClass.GetItem(ammoItemName, false);
                    if (iv is not null && iv.type > 0) totalAmmo = lp.bag.GetItemCount(iv, -1, -1, true);
                } catch { }
            }

            // --- optional rack status (client mirrored) ---
            int rackCfg = rackSize;
            // rackCfg starts from the seat config's RackSize. The live rack status below only
            // fills it in when the config gave no positive size.
            int rackRemaining = 0;
            int statusRackCfg = 0;
            bool reloading = false;
            float reloadLeft = 0f;
            bool hasRackInfo = false;

            try {
                // Both "gm" and "guidedmissile" select the vehicle-wide missile status, and "mg"
                // selects the per-seat gun status. Any other weapon type leaves hasRackInfo false,
                // so the rack shows "?".
                if (!string.IsNullOrEmpty(weaponType)) {
                    string wt = weaponType.ToLowerInvariant();
                    if (wt == "gm" || wt == "guidedmissile")
                        hasRackInfo = GuidedMissiles.TryGetClientStatus(veh.entityId, out rackRemaining, out statusRackCfg, out reloading, out reloadLeft);
                    else if (wt == "mg")
                        hasRackInfo = Weapon_MG.TryGetClientStatus(veh.entityId, curSeat, out rackRemaining, out statusRackCfg, out reloading, out reloadLeft);
                }
                if (rackCfg <= 0) rackCfg = statusRackCfg;
            } catch { }

            // --- Autopilot Zeile ---
            bool apAllowed = VehicleAutopilotManager.IsAllowed(veh);
            // The autopilot state is only queried when the vehicle allows autopilot, so apOn is
            // false otherwise.
            bool apOn = apAllowed && VehicleAutopilotManager.Get(veh.entityId);

            // Example: 4 seats with box 58 and pad 8 give 66 × 4 − 8 = 256 pixels. The panel is at
            // least 760 × scale wide either way.
            int totalRow = (box + pad) * total - pad;
            int panelWidth = Mathf.Max(totalRow + mg * 2, Mathf.RoundToInt(760f * scale));
            int listPaddingV = Mathf.RoundToInt(10f * scale);
            int listGapY = Mathf.RoundToInt(6f * scale);

            // The text is built here only to measure its height. styleSmall wraps words, so a long
            // line wraps and makes the row taller than its 22 × scale minimum.
            string ammoText = BuildAmmoLine(ammoItemName, totalAmmo, rackCfg, hasRackInfo, rackRemaining, reloading, reloadLeft);
            float ammoRowMinH = Mathf.RoundToInt(22f * scale);
            float ammoH = Mathf.Max(ammoRowMinH, Mathf.Ceil(styleSmall.CalcHeight(new GUIContent(ammoText), panelWidth - mg * 2)));

            float gmH = Mathf.RoundToInt(28f * scale);
            float gmYOffset = Mathf.RoundToInt(6f * scale);
            float apH = Mathf.RoundToInt(28f * scale); // Höhe der AP-Zeile
            float apYOffset = Mathf.RoundToInt(6f * scale);
            float seatsTitleH = Mathf.RoundToInt(26f * scale);

            // The height of the stacked rows: top padding, title, ammo, guidance row, autopilot
            // row, each followed by its gap.
            int panelHeight =
                listPaddingV +
                titleH + gap +
                (int)ammoH + listGapY +
                (int)gmH + (int)gmYOffset + listGapY +
                (int)apH + (int)apYOffset + listGapY;

            int camSpaceH = Mathf.RoundToInt(44f * scale);
            // Adds one seat-box height, room for the seats title and a margin. This full height is
            // what positioning and clamping use.
            int panelHeightWithCam = panelHeight + box + camSpaceH + mg;

            float screenBounds = 1f;
            try { screenBounds = GamePrefs.GetFloat(EnumGamePrefs.OptionsScreenBoundsValue); } catch { }
            // The inset grows as the screen-bounds option drops below 1. For example, 0.9 at scale
            // 1 gives round(0.1 × 80) = 8 pixels, and 1.0 gives 0.
            float edgeInset = Mathf.RoundToInt((1f - screenBounds) * 80f * scale);
            float bottomInset = Mathf.RoundToInt(10f * scale);

            // rightStart is the horizontally centered default X, and bottomStart sits bottomInset
            // above the screen's bottom edge.
            float rightStart = (Screen.width - panelWidth) * 0.5f;
            float bottomStart = Screen.height - panelHeightWithCam - Mathf.RoundToInt(bottomInset);

            float panelX = rightStart;
            float panelY = bottomStart;

            // A saved fraction maps into free space. For example, a 1920-pixel-wide screen with a
            // 760-pixel panel and panelPX 0.5 gives X = 580.
            if (panelPX >= 0f && panelPY >= 0f)
            {
                panelX = panelPX * (Screen.width - panelWidth);
                panelY = panelPY * (Screen.height - panelHeightWithCam);
            }

            float minX = edgeInset;
            // Max keeps the upper bound from falling below the lower one when the panel is wider
            // or taller than the screen, so Clamp always has a valid range.
            float maxX = Mathf.Max(minX, Screen.width - panelWidth - edgeInset);
            float minY = edgeInset;
            float maxY = Mathf.Max(minY, Screen.height - panelHeightWithCam - edgeInset);

            panelX = Mathf.Clamp(panelX, minX, maxX);
            panelY = Mathf.Clamp(panelY, minY, maxY);

            Rect panel = new Rect(panelX, panelY, panelWidth, panelHeightWithCam);

            Rect seatHandleRect = new Rect(panel.x + gap, panel.y + gap, titleH, titleH);
            // Drag input is handled before any drawing, so a moved panel is drawn at its new spot
            // in the same event. A hidden seat panel cannot be dragged.
            if (showSeatPanel)
                HandleDragInput(ref panel, seatHandleRect, minX, maxX, minY, maxY);
            Rect seatToggleRect = new Rect(seatHandleRect.x + seatHandleRect.width + gap, seatHandleRect.y, titleH, titleH);
            // The toggle is drawn whether or not the panel is visible, so a hidden panel can
            // always be opened again.
            DrawPanelToggleButton(seatToggleRect, ref showSeatPanel);
            if (showSeatPanel) {
                DrawPanelDragHandle(seatHandleRect);

                // The row offsets repeat the sums used for panelHeight. Changing one row's height
                // means changing both places.
                float yTitle = panel.y + Mathf.RoundToInt(10f * scale) + titleH + gap;
                float yAmmo  = yTitle;
                float yGM    = yAmmo + ammoH + listGapY;
                float yAP    = yGM + gmH + gmYOffset + listGapY;
                float ySeats = yAP + apH + apYOffset + listGapY;
                // The seats title is anchored to the panel's bottom edge rather than placed after
                // the rows.
                float seatsTitleY = panel.y + panel.height - seatsTitleH - Mathf.RoundToInt(6f * scale);
                Rect seatsTitleRect = new Rect(panel.x, seatsTitleY, panel.width, seatsTitleH);
                DrawShadowedCentered(seatsTitleRect, Localization.T("HUD_SEATS"), styleTitle);

                DrawAmmoLine(panel, mg, yAmmo, ammoH, scale, ammoItemName, totalAmmo, rackCfg, hasRackInfo, rackRemaining, reloading, reloadLeft);

                // The guidance button is live only for "gm" or "guidedmissile" seats, ignoring
                // case. Its on/off state is read from GuidedMissiles through the type name, not
                // from this vehicle.
                bool gmAllowed = !string.IsNullOrEmpty(weaponType) && (weaponType.Equals("gm", StringComparison.OrdinalIgnoreCase) || weaponType.Equals("guidedmissile", StringComparison.OrdinalIgnoreCase));
                bool gmOn = GuidedMissiles.IsAutoGuidanceEnabled;
                DrawGuidanceButton(panel, mg, yGM, gmYOffset, gmH, scale, gmAllowed, gmOn);

                // --- Autopilot Zeile ---
                DrawAutopilotButton(panel, mg, yAP, apYOffset, apH, scale, apAllowed, apOn, veh);

                DrawSeatButtons(panel, mg, ySeats, box, pad, total, curSeat, lp, veh);
            }

            // These calls sit outside the showSeatPanel block, so the camera offset is published
            // and its panel drawn even when the seat panel is collapsed.
            ApplyCameraOffset(lp);
            DrawCameraPanel(scale, edgeInset);
        }

        // ---- helpers ----

        private static bool TryMatchWeaponAmmo(string weaponType, string expected, int vehicleId, int seat, ref string ammoItemName, ref int totalAmmo) {
            // Only when weaponType equals expected, ignoring case, and the machine-gun client info
            // for this vehicle and seat is found, are both ref values overwritten. Otherwise they
            // are left untouched and false lets the caller try the next source.
            if (string.IsNullOrEmpty(weaponType)) return false;
            if (!weaponType.Equals(expected, StringComparison.OrdinalIgnoreCase)) return false;
            string itemName; int count;
            if (Weapon_MG.TryGetClientAmmoInfo(vehicleId, seat, out itemName, out count)) {
                ammoItemName = itemName;
                totalAmmo = count;
                return true;
            }
            return false;
        }

        private static bool TryMatchGuidedMissileAmmo(string weaponType, int vehicleId, ref string ammoItemName, ref int totalAmmo) {
            // Same contract as TryMatchWeaponAmmo, but matches either missile type name and looks
            // the ammo up per vehicle without a seat.
            if (string.IsNullOrEmpty(weaponType)) return false;
            if (!weaponType.Equals("gm", StringComparison.OrdinalIgnoreCase) && !weaponType.Equals("guidedmissile", StringComparison.OrdinalIgnoreCase)) return false;
            string itemName; int count;
            if (GuidedMissiles.TryGetClientAmmoInfo(vehicleId, out itemName, out count)) {
                ammoItemName = itemName;
                totalAmmo = count;
                return true;
            }
            return false;
        }

        // ---- Panel Drag ----
        void HandleDragInput(ref Rect panel, Rect dragHandle, float minX, float maxX, float minY, float maxY) {
            // Drag protocol: a left press on the handle records the start mouse and panel
            // positions, each drag event moves the panel by the mouse delta within the bounds, and
            // release saves. Each handled event is consumed so other controls do not react to it.
            Event e = Event.current;
            Vector2 m = e.mousePosition;

            if (e.type == EventType.MouseDown && e.button == 0 && dragHandle.Contains(m)) {
                dragging = true;
                dragStartMouse = m;
                dragStartPanel = new Vector2(panel.x, panel.y);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && dragging && e.button == 0) {
                Vector2 delta = m - dragStartMouse;
                float nx = Mathf.Clamp(dragStartPanel.x + delta.x, minX, maxX);
                float ny = Mathf.Clamp(dragStartPanel.y + delta.y, minY, maxY);
                // Turns the pixel position back into a fraction of free space. The check for more
                // than one pixel avoids dividing by zero or a negative span when the panel fills
                // the screen. Example: nx 580 on 1920 − 760 gives 0.5.
                panelPX = (Screen.width  - panel.width)  > 1f ? nx / (Screen.width  - panel.width)  : 0f;
                panelPY = (Screen.height - panel.height) > 1f ? ny / (Screen.height - panel.height) : 0f;
                panel.x = nx;
                panel.y = ny;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && dragging && e.button == 0) {
                dragging = false;
                SavePanelPosition();
                e.Use();
            }
            // This is a separate check, not part of the else-if chain. A right click on the handle
            // drops the saved position, so the next layout uses the centered default.
            if (e.type == EventType.MouseDown && e.button == 1 && dragHandle.Contains(m)) {
                panelPX = panelPY = -1f;
                DeletePanelPosition();
                e.Use();
            }
        }

        private static void SavePanelPosition() {
            // Static, and reads the fractions through Instance.
            try { SdPlayerPrefs.SetFloat(PREF_X, Instance.panelPX); SdPlayerPrefs.SetFloat(PREF_Y, Instance.panelPY); SdPlayerPrefs.Save(); } catch { }
        }

        private static void DeletePanelPosition() {
            try { SdPlayerPrefs.DeleteKey(PREF_X); SdPlayerPrefs.DeleteKey(PREF_Y); SdPlayerPrefs.Save(); } catch { }
        }

        private void SaveCameraPanelPosition() {
            try { SdPlayerPrefs.SetFloat(PREF_CAM_PX, camPanelPX); SdPlayerPrefs.SetFloat(PREF_CAM_PY, camPanelPY); SdPlayerPrefs.Save(); } catch { }
        }

        /// <summary>
        /// Example: with totalAmmo 120, rackCfg 30 and rackRemaining 40, the remainder is clamped
        /// to 30, giving "&lt;ammo label&gt;: 120   (&lt;item name&gt;)   &lt;rack label&gt;:
        /// 30/30". Rack sizes of 999999 or more, or of zero and below, show no rack or reload part.
        /// </summary>
        static string BuildAmmoLine(string ammoItemName, int totalAmmo, int rackCfg, bool hasRackInfo, int rackRemaining, bool reloading, float reloadLeft) {
            if (string.IsNullOrEmpty(ammoItemName)) return Localization.T("HUD_NO_AMMO");
            string ammoDisplay = GetItemDisplayName(ammoItemName);
            string ammoLabel = Localization.T("HUD_AMMO");
            string rackLabel = Localization.T("HUD_RACK");
            string text = string.Format("{0}: {1}   ({2})", ammoLabel, totalAmmo, ammoDisplay);
            if (rackCfg > 0 && rackCfg < 999999) {
                if (hasRackInfo) {
                    int rem = Mathf.Clamp(rackRemaining, 0, rackCfg);
                    // The rack count never shows more than the total ammo. For example,
                    // rackRemaining 25 with totalAmmo 10 shows 10.
                    rem = Mathf.Min(rem, totalAmmo);
                    text += string.Format("   {0}: {1}/{2}", rackLabel, rem, rackCfg);
                } else {
                    text += string.Format("   {0}: ?/{1}", rackLabel, rackCfg);
                }
                if (reloading) text += string.Format("   {0}: {1:0.0}s", Localization.T("HUD_RELOAD"), reloadLeft);
            }
            return text;
        }

        void DrawAmmoLine(Rect panel, int mg, float yAmmo, float ammoH, float uiScale,
                          string ammoItemName, int totalAmmo,
                          int rackCfg, bool hasRackInfo, int rackRemaining, bool reloading, float reloadLeft) {
            // The text is rebuilt from the same arguments OnGUI used to measure the row height, so
            // it fits the measured rectangle.
            string ammoText = BuildAmmoLine(ammoItemName, totalAmmo, rackCfg, hasRackInfo, rackRemaining, reloading, reloadLeft);
            Rect r = new Rect(panel.x + mg, yAmmo, panel.width - mg * 2, ammoH);
            DrawShadowedLeft(r, ammoText, styleSmall);
        }

        void DrawAutopilotButton(Rect panel, int mg, float yAP, float apYOffset, float apH, float uiScale, bool apAllowed, bool apOn, EntityVehicle veh) {
            // Without autopilot permission a plain "AP: -" label is drawn. Otherwise a green or
            // red button is drawn, and its click asks VehicleAutopilotManager to toggle. The label
            // changes only when a later OnGUI call reads the new state.
            Rect rAP = new Rect(panel.x + mg, yAP + apYOffset, Mathf.RoundToInt(220f * uiScale), apH);

            if (!apAllowed) {
                    DrawShadowedLeft(rAP, "AP: -", styleSmall);
                } else {
                    var prevBg = GUI.backgroundColor;
                    GUI.backgroundColor = apOn ? new Color(0.25f, 0.75f, 0.25f, 1f) : new Color(0.85f, 0.20f, 0.20f, 1f);

                    string txt = apOn ? Localization.T("HUD_AP_ON") : Localization.T("HUD_AP_OFF");
                    if (GUI.Button(rAP, txt, styleApBtn)) {
                        VehicleAutopilotManager.ClientToggle(veh);
                    }
                    // Restoring the saved background colour keeps the tint from spreading to
                    // controls drawn after this one.
                    GUI.backgroundColor = prevBg;
            }
        }

        void DrawGuidanceButton(Rect panel, int mg, float yGM, float gmYOffset, float gmH, float uiScale, bool gmAllowed, bool gmOn) {
            Rect rGM = new Rect(panel.x + mg, yGM + gmYOffset, Mathf.RoundToInt(220f * uiScale), gmH);

            if (!gmAllowed) {
                    DrawShadowedLeft(rGM, "GM: -", styleSmall);
                } else {
                    var prevBgGM = GUI.backgroundColor;
                    GUI.backgroundColor = gmOn ? new Color(0.25f, 0.75f, 0.25f, 1f) : new Color(0.85f, 0.20f, 0.20f, 1f);

                    string txtGM = gmOn ? Localization.T("HUD_GM_ON") : Localization.T("HUD_GM_OFF");
                    if (GUI.Button(rGM, txtGM, styleApBtn)) {
                        // Sets the guidance flag to the opposite of the state read at the start of
                        // this OnGUI call.
                        GuidedMissiles.SetAutoGuidanceEnabled(!gmOn);
                    }
                    GUI.backgroundColor = prevBgGM;
            }
        }

        /// <summary>
        /// Seats are 0-based internally and labelled from 1. A button is red when someone else sits
        /// there, green for the player's own seat and grey when free. Clicks on red or green
        /// buttons do nothing.
        /// </summary>
        void DrawSeatButtons(Rect panel, int mg, float ySeats, int bs, int bp, int totalSeats, int currentSeat, EntityPlayerLocal lp, EntityVehicle veh) {
            float startX = panel.x + mg;
            for (int s = 0; s < totalSeats; s++) {
                float x = startX + s * (bs + bp);
                Rect r = new Rect(x, ySeats, bs, bs);

                Entity occ = null;
                bool occupiedByOther = false;
                try {
                    // If GetAttached throws, occ stays null and the seat is drawn as free and
                    // switchable.
                    occ = veh.GetAttached(s);
                    occupiedByOther = occ != null && occ.entityId != lp.entityId;
                } catch { }

                bool isCurrent = (s == currentSeat);

                var prevBg = GUI.backgroundColor;
                if (occupiedByOther) GUI.backgroundColor = new Color(0.85f, 0.20f, 0.20f, 1f);
                else if (isCurrent)  GUI.backgroundColor = new Color(0.25f, 0.75f, 0.25f, 1f);
                else                 GUI.backgroundColor = new Color(0.55f, 0.55f, 0.55f, 1f);

                GUIStyle st = occupiedByOther ? styleBtnBusy : (isCurrent ? styleBtnActive : styleBtn);
                if (GUI.Button(r, (s + 1).ToString(), st)) {
                    if (!occupiedByOther && !isCurrent) RequestSwitchSeat(lp, veh, s);
                }
                GUI.backgroundColor = prevBg;

                // Initials are drawn over the button after it, so they appear on top, including on
                // the player's own seat.
                if (showOccupantInitials && occ != null)
                    DrawOccupantInitials(r, occ);
            }
        }

        void DrawOccupantInitials(Rect r, Entity attached) {
            // Draws a black label offset by one pixel as a shadow, then the white label on top,
            // inside a rectangle inset two pixels from the seat box.
            string txt = GetInitials(attached);
            if (string.IsNullOrEmpty(txt)) return;

            Rect tr = new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4);

            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(tr.x + 1, tr.y + 1, tr.width, tr.height), txt, styleInitials);
            GUI.color = Color.white;
            GUI.Label(tr, txt, styleInitials);
        }

        void EnsureStyles(float uiScale) {
            // GUI.skin can only be used inside OnGUI, which is why styles are built lazily here.
            // Example: a scale of 1.333 gives button fonts of round(22 × 1.333) = 29.
            if (stylesReady && Mathf.Abs(uiScale - lastStyleScale) < 0.001f) return;
            lastStyleScale = uiScale;

            styleBtn = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(22f * uiScale) };
            styleBtnActive = new GUIStyle(styleBtn); styleBtnActive.normal.textColor = Color.white;
            styleBtnBusy  = new GUIStyle(styleBtn);  styleBtnBusy.normal.textColor  = Color.white;

            styleTitle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(22f * uiScale) };
            styleTitle.normal.textColor = Color.white;

            styleSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.RoundToInt(18f * uiScale) };
            styleSmall.normal.textColor = Color.white;
            styleSmall.wordWrap = true;

            styleInitials = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(28f * uiScale) };
            styleInitials.normal.textColor = Color.white;

            styleApBtn = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(16f * uiScale) };
            styleApBtn.normal.textColor = Color.white;

            stylesReady = true;
        }

        /// <summary>
        /// Draws a translucent black copy one pixel down and right, then the text in the previous
        /// colour. Alignment comes only from the style passed in.
        /// </summary>
        static void DrawShadowedLeft(Rect r, string text, GUIStyle st) {
            var prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, st);
            GUI.color = prev;
            GUI.Label(r, text, st);
        }

        static void DrawShadowedCentered(Rect r, string text, GUIStyle st) {
            // Same body as DrawShadowedLeft. The centering comes from the style passed in, here
            // styleTitle.
            var prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, st);
            GUI.color = prev;
            GUI.Label(r, text, st);
        }

        static void TryGetSeatWeaponInfo(EntityVehicle veh, int seat, out string ammoItem, out int rackSize, out string weaponType) {
            // Every output has a default before any lookup, so callers get null, 0 and "" when the
            // seat is negative, the property is missing or parsing throws.
            ammoItem = null; rackSize = 0; weaponType = "";
            if (veh == null || seat < 0) return;
            try {
                // Seat 2, for example, reads the entity-class property "VW_Seat2".
                string key = $"VW_Seat{seat}";
                var props = veh.EntityClass?.Properties?.Values;
                if (props is null) return;
                string raw;
                if (!props.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return;
                VW_SeatConfig cfg = VW_SeatConfig.Parse(raw);
                ammoItem = cfg.GetString("AmmoItem", "");
                if (string.IsNullOrEmpty(ammoItem)) {
                    string list = cfg.GetString("AmmoItems", "");
                    if (!string.IsNullOrEmpty(list)) {
                        // When only AmmoItems is given, the first entry is used. For example, "a;
                        // b,c" splits on commas and semicolons and yields "a".
                        string[] parts = list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0) ammoItem = parts[0].Trim();
                    }
                }
                rackSize = cfg.GetInt("RackSize", 0);
                weaponType = cfg.GetString("Weapon", "");
            } catch { }
        }

        /// <summary>
        /// Counts contiguous classes "seat0", "seat1", and so on up to 99, and stops at the first
        /// gap. Classes seat0, seat1 and seat3 therefore give 2. Any exception gives 0, which hides
        /// the overlay.
        /// </summary>
        static int GetTotalSeatsFromVehicleXml(EntityVehicle ev) {
            try {
                Vehicle v = ev.GetVehicle();
                if (v is null) return 0;
                int n = 0; DynamicProperties dp;
                while (n < 99 && v.Properties.Classes.TryGetValue("seat" + n, out dp)) n++;
                return n;
            } catch { return 0; }
        }

        static void RequestSwitchSeat(EntityPlayerLocal lp, EntityVehicle veh, int seat) {
            // A host performs the seat switch directly. A client only sends a request package to
            // the server and waits for the result.
            if (ConnectionManager.Instance.IsServer) {
                VehicleExtension_SwitchSeat.TrySwitchSeatServer(
                    GameManager.Instance, GameManager.Instance.World, lp.entityId, veh.entityId, seat);
            } else {
                ConnectionManager.Instance.SendToServer(
                    NetPackageManager.GetPackage<NetPackageZenvovanVehicleSwitchSeat>()
                        .Setup(lp.entityId, veh.entityId, seat),
                    false);
            }
        }

        static string GetInitials(Entity e) {
            try {
                // Prefers the player's EntityName, then a living entity's EntityName, and falls
                // back to the Unity object name when neither gives text.
                string name = null;
                EntityPlayer ep = e as EntityPlayer;
                if (ep is not null) name = ep.EntityName;
                else {
                    EntityAlive alive = e as EntityAlive;
                    if (alive is not null) name = alive.EntityName;
                }
                if (string.IsNullOrEmpty(name)) name = e?.name;
                return MakeInitials(name);
            } catch { return ""; }
        }

        static string MakeInitials(string name) {
            // Only spaces separate words, so "ann-lee" gives "A". An empty or all-space name gives
            // an empty string, which DrawOccupantInitials skips.
            if (string.IsNullOrEmpty(name)) return "";
            name = name.Trim();
            // Each word gives its first letter in upper case, for example "Ann Lee" becomes "AL"
            // and "Ann" becomes "A".
            string[] parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string res = "";
            foreach (var p in parts) {
                if (string.IsNullOrEmpty(p)) continue;
                res += char.ToUpperInvariant(p[0]);
            }
            return res;
        }

        static string GetItemDisplayName(string itemName) {
            // Returns the localized item name when the item resolves and has one. Otherwise it
            // returns the raw item name unchanged.
            if (string.IsNullOrEmpty(itemName)) return "";
            try {
                ItemValue iv = ItemClass.GetItem(itemName, true);
                if (iv is not null && iv.type > 0 && iv.ItemClass is not null) {
                    string s = iv.ItemClass.GetLocalizedItemName();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            } catch { }
            return itemName;
        }

        void AdjustCameraOffset(float dx, float dy, float dz) {
            // Each axis is clamped on its own. For example, x at 3.48 plus 0.05 gives 3.53, which
            // is clamped to 3.5 while y and z are left alone. Every click is saved at once.
            camOffset += new Vector3(dx, dy, dz);
            camOffset.x = Mathf.Clamp(camOffset.x, -CamLimitX, CamLimitX);
            camOffset.y = Mathf.Clamp(camOffset.y, -CamLimitY, CamLimitY);
            camOffset.z = Mathf.Clamp(camOffset.z, -CamLimitZ, CamLimitZ);
            camOffsetInit = true;
            CameraOffset = camOffset;
            SaveCameraOffset();
        }

        void ResetCameraOffset() {
            // camOffsetInitial is zero, so "R" returns all three axes to zero, including Z, and
            // saves.
            camOffset = camOffsetInitial;
            camOffsetInit = true;
            CameraOffset = camOffset;
            SaveCameraOffset();
        }

        void DrawCameraOffsetControls(Rect panel, float uiScale) {
            float btnSize  = Mathf.RoundToInt(28f * uiScale);
            float btnGap   = Mathf.RoundToInt(4f  * uiScale);
            float x = panel.x;
            float y = panel.y;

            // Ebene 1: ↑ oben, R unten
            Rect rUp     = new Rect(x + btnSize + btnGap,              y,                                 btnSize, btnSize);
            Rect rResetXY= new Rect(x + btnSize + btnGap,              y + btnSize + btnGap,              btnSize, btnSize);
            // Ebene 2: ← 'R' →
            Rect rLeft   = new Rect(x,                                 y + btnSize + btnGap,              btnSize, btnSize);
            Rect rRight  = new Rect(x + (btnSize + btnGap) * 2f,       y + btnSize + btnGap,              btnSize, btnSize);
            // Ebene 3: ↓ unten
            Rect rDown   = new Rect(x + btnSize + btnGap,              y + (btnSize + btnGap) * 2f,       btnSize, btnSize);
            // Ebene 4: Z- links, Z+ rechts
            float zRow   = y + (btnSize + btnGap) * 3f;
            // Two Z buttons plus one gap fill the three-column width. With b = 28 and gap = 4, zW
            // = (84 + 4) / 2 = 44, and 44 + 4 + 44 = 92.
            float zW     = (btnSize * 3f + btnGap * 2f - btnGap) * 0.5f;
            Rect rZm     = new Rect(x,                                 zRow, zW, btnSize);
            Rect rZp     = new Rect(x + zW + btnGap,                   zRow, zW, btnSize);

            if (GUI.Button(rUp,     "\u2191", styleApBtn)) AdjustCameraOffset(0f,     CamStep,   0f);
            if (GUI.Button(rDown,   "\u2193", styleApBtn)) AdjustCameraOffset(0f,        -CamStep,   0f);
            if (GUI.Button(rLeft,   "\u2190", styleApBtn)) AdjustCameraOffset(-CamStep, 0f,   0f);
            if (GUI.Button(rRight,  "\u2192", styleApBtn)) AdjustCameraOffset( CamStep, 0f,   0f);
            if (GUI.Button(rResetXY,"R",      styleApBtn)) { ResetCameraOffset(); }
            if (GUI.Button(rZm,     "Z-",     styleApBtn)) AdjustCameraOffset(0f,     0f,       -CamStep);
            if (GUI.Button(rZp,     "Z+",     styleApBtn)) AdjustCameraOffset(0f,     0f,        CamStep);
        }

        void ApplyCameraOffset(EntityPlayerLocal lp) {
            // Forces a zero offset if nothing was loaded or set yet, then publishes camOffset so
            // CameraOffset stays in step with it.
            if (!camOffsetInit) camOffset = Vector3.zero;
            camOffsetInit = true;
            CameraOffset = camOffset;
        }

        void SaveCameraOffset() {
            try {
                // The valid flag lets Awake tell a saved offset from one that was never saved. The
                // camera panel position is written in the same save.
                SdPlayerPrefs.SetFloat(PREF_CAM_VALID, 1f);
                SdPlayerPrefs.SetFloat(PREF_CAM_X,  camOffset.x);
                SdPlayerPrefs.SetFloat(PREF_CAM_Y,  camOffset.y);
                SdPlayerPrefs.SetFloat(PREF_CAM_Z,  camOffset.z);
                SdPlayerPrefs.SetFloat(PREF_CAM_PX, camPanelPX);
                SdPlayerPrefs.SetFloat(PREF_CAM_PY, camPanelPY);
                SdPlayerPrefs.Save();
            } catch { }
        }

        void DrawCameraPanel(float uiScale, float inset) {
            float btnSize = Mathf.RoundToInt(28f * uiScale);
            float btnGap  = Mathf.RoundToInt(4f  * uiScale);
            float panelW = btnSize * 3f + btnGap * 2f;  // 28*3+4*2 = 92px
            // Height is one row more than the width: 92 + 4 + 28 = 124, matching four button rows
            // of 28 with three gaps of 4.
            float panelH = panelW + btnGap + btnSize;

            // Position: Instanzfelder oder Standard
            float startX = camPanelPX >= 0f
                ? camPanelPX * (Screen.width  - panelW)
                : Screen.width - panelW - inset;
            float startY = camPanelPY >= 0f
                ? camPanelPY * (Screen.height - panelH)
                : Screen.height - panelH - inset;

            float minX = inset;
            float maxX = Mathf.Max(minX, Screen.width  - panelW - inset);
            float minY = inset;
            float maxY = Mathf.Max(minY, Screen.height - panelH - inset);
            startX = Mathf.Clamp(startX, minX, maxX);
            startY = Mathf.Clamp(startY, minY, maxY);

            // Panel-Fläche (für Drag-Erkennung)
            Rect panel = new Rect(startX, startY, panelW, panelH);

            // Toggle rechts oben (immer sichtbar), Handle links oben, Panel nur bei toggle
            int camTitleH = Mathf.RoundToInt(18f * uiScale);
            int camGap    = Mathf.RoundToInt(4f  * uiScale);
            Rect camToggleRect = new Rect(
                panel.x + panel.width - camTitleH - camGap,
                panel.y + camGap,
                camTitleH, camTitleH
            );
            // The toggle is drawn before the early return, so it stays clickable while the rest of
            // the panel is hidden.
            DrawPanelToggleButton(camToggleRect, ref showCamPanel);
            if (!showCamPanel) return;

            // Drag per Handle
            Rect camHandleRect = new Rect(panel.x + camGap, panel.y + camGap, camTitleH, camTitleH);
            // Drag input comes before the controls are drawn, so buttons are placed at the dragged
            // position.
            HandleDragInputCam(ref panel, camHandleRect, minX, maxX, minY, maxY);
            DrawPanelDragHandle(camHandleRect);

            DrawCameraOffsetControls(panel, uiScale);
        }

        // ---- Kamera-Panel Drag ----
        void HandleDragInputCam(ref Rect panel, Rect dragHandle, float minX, float maxX, float minY, float maxY) {
            // Mirrors HandleDragInput for the camera panel, but saves on every drag event as well
            // as on release, and has no right-click reset.
            Event e = Event.current;
            Vector2 m = e.mousePosition;

            if (e.type == EventType.MouseDown && e.button == 0 && dragHandle.Contains(m)) {
                draggingCam = true;
                dragStartMouseCam = m;
                dragStartPanelCam = new Vector2(panel.x, panel.y);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && draggingCam && e.button == 0) {
                Vector2 delta = m - dragStartMouseCam;
                float nx = Mathf.Clamp(dragStartPanelCam.x + delta.x, minX, maxX);
                float ny = Mathf.Clamp(dragStartPanelCam.y + delta.y, minY, maxY);
                camPanelPX = (Screen.width  - panel.width)  > 1f ? nx / (Screen.width  - panel.width)  : 0f;
                camPanelPY = (Screen.height - panel.height) > 1f ? ny / (Screen.height - panel.height) : 0f;
                panel.x = nx;
                panel.y = ny;
                SaveCameraPanelPosition();
                e.Use();
            }
            else if (e.type == EventType.MouseUp && draggingCam && e.button == 0) {
                draggingCam = false;
                SaveCameraPanelPosition();
                e.Use();
            }
        }

        void DrawPanelToggleButton(Rect r, ref bool visible) {
            // The glyph flips between a left and a right pointer to show whether a click will
            // collapse or expand the panel.
            string txt = visible ? "◂" : "▸";
            var prevBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
            if (GUI.Button(r, txt, styleApBtn)) visible = !visible;
            GUI.backgroundColor = prevBg;
        }

        static void DrawPanelDragHandle(Rect r) {
            // Draws an empty box tinted translucent green to mark where a left drag can start.
            var prev = GUI.color;
            GUI.color = new Color(0.2f, 0.8f, 0.2f, 0.75f);
            GUI.Box(r, "");
            GUI.color = prev;
        }
    }
}
