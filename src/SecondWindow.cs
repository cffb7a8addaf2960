/*
 * Adds a second ticket window to the active map, with its own desk of three pieces (computer,
 * printer and switch), and keeps the queue shared between the two windows. The clone is a copy of
 * the map's ticket station; the pieces are copies of the map's desk parts, each wrapped in its own
 * NetworkObject. Each copy is tagged with one of the hash constants, and CreateForNetwork routes a
 * request to the matching builder. Placements are kept per scene name: Place, Nudge, Save,
 * CopyPlacement and the piece setters change them and set the respawn timers. Dispatch moves the
 * front guest between the original station and the clone, and the switch's OnToggle flips the
 * placement's Closed flag, which ApplyOpen and UpdateLabel reflect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CayplayAI;
using I2.Loc;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ParkEditor
{
    /// <summary>
    /// A second clone of the active map's ticket station, placed by the host and saved per scene.
    /// The clone shares the original's queue; the front guest is handed to whichever window has a free slot,
    /// and while the clone is closed every guest heading for it is sent to the original.
    /// Alongside it a second desk is spawned: computer, printer and an open/close switch.
    /// </summary>
    internal static class SecondWindow
    {
        /// <summary>
        /// Id given to the clone's NetworkObject; the three piece ids follow it consecutively, and
        /// CreateForNetwork relies on that range.
        /// </summary>
        public const uint Hash = 1589670343u;

        // The second desk's pieces, each spawned as its own network object.
        public const uint PcHash = 1589670344u;
        public const uint PrinterHash = 1589670345u;
        public const uint SwitchHash = 1589670346u;
        /// <summary>
        /// The order in which SpawnPieces fills in default poses and spawns the pieces.
        /// </summary>
        private static readonly uint[] PieceKinds = { PcHash, PrinterHash, SwitchHash };
        private static readonly Dictionary<uint, WindowHandler> _handlers = new();
        private static readonly Dictionary<uint, NetworkObject> _pieces = new();
        /// <summary>
        /// Unscaled-time moments for a pending respawn of the whole window or of the pieces only;
        /// Save, CopyPlacement, SetPiecePose and ResetPiece set them a fraction of a second ahead.
        /// </summary>
        private static float _respawnAt = -1f, _respawnPiecesAt = -1f;
        // Copies built together with a requested piece and handed out one per spawn.
        private static readonly Dictionary<uint, GameObject> _pending = new();
        /// <summary>
        /// The switch's text fields, sorted by name: index 0 is the sign and the rest show the
        /// open/closed state.
        /// </summary>
        private static readonly List<TMP_Text> _switchTexts = new();
        /// <summary>
        /// Every collider under the switch model, enabled in SetupSwitch.
        /// </summary>
        private static readonly List<Collider> _switchColliders = new();
        private static NetworkManager _registeredOn;
        /// <summary>
        /// The clone's NetworkObject; read through Spawned, which hides it once it is no longer
        /// spawned.
        /// </summary>
        private static NetworkObject _spawned;
        /// <summary>
        /// One entry per scene name; Save and CopyPlacement remove any older entry for the scene
        /// first, so Current finds at most one.
        /// </summary>
        private static List<WindowPlacement> _placements;
        /// <summary>
        /// Set when SpawnPieces finds no desk to copy on this map.
        /// </summary>
        private static bool _piecesFailed;
        /// <summary>
        /// Inactive parent for all copies, so nothing copied wakes up or runs until Activate takes
        /// it out.
        /// </summary>
        private static GameObject _holder;
        public static Action<string> Notify;
        /// <summary>
        /// Language code the switch texts were last written in, recorded by UpdateLabel.
        /// </summary>
        private static string _shownLanguage;
        private static float _nextLangCheck;
        private static Renderer _switchDome;
        /// <summary>
        /// The map's original ticket station, cached by Dispatch.
        /// </summary>
        private static TicketStation _originalStation;
        /// <summary>
        /// The clone's TicketStation, cached by Dispatch and cleared by Despawn.
        /// </summary>
        private static TicketStation _cloneStation;
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        private const string CloneName = "TicketStation (ParkEditor window 2)";
        public const string PcName = "ParkEditor TicketPC 2";
        public const string PrinterName = "ParkEditor TicketPrinter 2";
        public const string SwitchName = "ParkEditor Window2 Switch";
        private const float SwitchModelScale = 0.35f;
        private const string SwitchTerm = "ParkEditor/Window2Switch";
        /// <summary>
        /// Rows are looked up by language code without regard to case; each row holds four texts in
        /// a fixed order.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new(StringComparer.OrdinalIgnoreCase)
        {
            // 0 = window sign, 1 = OPEN, 2 = CLOSED, 3 = prompt
            ["en"]   = new[] { "WINDOW 2",                "OPEN",      "CLOSED",      "Window 2: open / close" },
            ["ru"]   = new[] { "ОКНО 2", "ОТКРЫТО",        "ЗАКРЫТО",        "Окно 2: открыть / закрыть" },
            ["uk"]   = new[] { "ВІКНО 2", "ВІДЧИНЕНО", "ЗАЧИНЕНО", "Вікно 2: відчинити / зачинити" },
            ["de"]   = new[] { "SCHALTER 2", "OFFEN",       "GESCHLOSSEN", "Schalter 2: öffnen / schließen" },
            ["fr"]   = new[] { "GUICHET 2",  "OUVERT",       "FERMÉ",  "Guichet 2 : ouvrir / fermer" },
            ["es"]   = new[] { "TAQUILLA 2", "ABIERTA",       "CERRADA",     "Taquilla 2: abrir / cerrar" },
            ["pt"]   = new[] { "BILHETERIA 2", "ABERTA",       "FECHADA",    "Bilheteria 2: abrir / fechar" },
            ["it"]   = new[] { "SPORTELLO 2",       "APERTO",      "CHIUSO",     "Sportello 2: apri / chiudi" },
            ["pl"]   = new[] { "OKIENKO 2",       "OTWARTE",     "ZAMKNIĘTE",       "Okienko 2: otwórz / zamknij" },
            ["cs"]   = new[] { "OKÉNKO 2",       "OTEVŘENO",     "ZAVŘENO",     "Okénko 2: otevřít / zavřít" },
            ["tr"]   = new[] { "GİŞE 2",       "AÇIK",        "KAPALI",        "Gişe 2: aç / kapat" },
            ["nl"]   = new[] { "LOKET 2", "OPEN",        "GESLOTEN",      "Loket 2: openen / sluiten" },
            ["hu"]   = new[] { "2. PÉNZTÁR", "NYITVA",      "ZÁRVA",     "2. pénztár: nyitás / zárás" },
            ["sv"]   = new[] { "LUCKA 2",    "ÖPPEN",    "STÄNGD",   "Lucka 2: öppna / stäng" },
            ["zh-TW"] = new[] { "2號窗口",      "營業中",   "已關閉",       "2號窗口：開啟 / 關閉" },
            ["zh"]   = new[] { "2号窗口",      "营业中",     "已关闭",       "2号窗口：开启 / 关闭" },
            ["ja"]   = new[] { "窓口2",       "営業中",      "休止中",      "窓口2：開ける / 閉める" },
            ["ko"]   = new[] { "2번 창구",       "운영 중",         "닫힘",       "2번 창구: 열기 / 닫기" },
        };
        private static readonly Color OpenColor = new(0.20f, 0.95f, 0.30f);
        private static readonly Color ClosedColor = new(1.00f, 0.20f, 0.15f);

        /// <summary>
        /// Any kind other than the PC or the printer yields the switch name.
        /// </summary>
        private static string NameOf(uint kind)
        {
            return kind == PcHash ? PcName : kind == PrinterHash ? PrinterName : SwitchName;
        }

        // The piece kind for a second-desk object's name; anything else counts as the switch.
        private static uint KindOf(string name)
        {
            return name == PcName ? PcHash : name == PrinterName ? PrinterHash : SwitchHash;
        }

        /// <summary>
        /// Russian label for a piece kind, used in log lines and host messages; unknown kinds read
        /// as the switch.
        /// </summary>
        private static string Russian(uint kind)
        {
            return kind == PcHash ? "компьютер 2" : kind == PrinterHash ? "принтер 2" : "кнопка окна 2";
        }

        private static string FilePath => Path.Combine(Plugin.DataDir, "window2.json");

        /// <summary>
        /// Registers WindowHandler as an Il2Cpp type implementing INetworkPrefabInstanceHandler,
        /// then loads the saved placements, or the bundled default when nothing is saved yet.
        /// Unreadable JSON leaves an empty list, so _placements is never null afterwards.
        /// </summary>
        public static void Init()
        {
            ClassInjector.RegisterTypeInIl2Cpp<WindowHandler>(new() { Interfaces = new[] { typeof(INetworkPrefabInstanceHandler) } });
            try
            {
                var jsonString = File.Exists(FilePath) ? File.ReadAllText(FilePath) : Plugin.ReadData("window2.json");
                _placements = jsonString is null ? null : JsonSerializer.Deserialize<List<WindowPlacement>>(jsonString);
            }
            catch (Exception ex) { Plugin.L.LogError($"window2.json: {ex.Message}"); }
            if (_placements is null) _placements = new();
        }

        private static void SavePlacements()
        {
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_placements));
            }
            catch (Exception ex) { Plugin.L.LogError($"window2.json: {ex.Message}"); }
        }

        /// <summary>
        /// Runs every frame. Registers the network handlers on each new NetworkManager and keeps the
        /// switch's texts in the game's language; on the host it then keeps the clone and its desk
        /// spawned as the active scene's placement says, respawns them when a change is due, and
        /// dispatches the queue.
        /// </summary>
        public static void Tick()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            // Every peer registers, so that clients build the clone and the pieces through CreateForNetwork.
            if (_registeredOn != nm)
            {
                foreach (var kind in new[] { Hash, PcHash, PrinterHash, SwitchHash })
                {
                    if (!_handlers.TryGetValue(kind, out var h)) _handlers[kind] = h = new WindowHandler { Kind = kind };
                    nm.PrefabHandler.AddHandler(kind, h.Cast<INetworkPrefabInstanceHandler>());
                }
                _registeredOn = nm;
            }
            var now = Time.unscaledTime;
            if (now >= _nextLangCheck)
            {
                _nextLangCheck = now + 1f;
                if (LanguageCode() != _shownLanguage) UpdateLabel();
            }
            if (!IsHost) return;

            var p = Current;
            if (_respawnAt >= 0f && now >= _respawnAt) { _respawnAt = -1f; Despawn(); }
            if (p == null) { if (Spawned != null) Despawn(); return; }
            // While a respawn is pending nothing new is spawned before its time.
            if (Spawned == null && _respawnAt < 0f && Template() != null)
            {
                _spawned = CreateClone(Store.V(p.Pos), Quaternion.Euler(0f, p.Yaw, 0f));
                _spawned.Spawn(true);
                _piecesFailed = false;
            }
            if (Spawned == null) return;
            if (_respawnPiecesAt >= 0f && now >= _respawnPiecesAt) { _respawnPiecesAt = -1f; _piecesFailed = false; DespawnPieces(); }
            if (!_piecesFailed && !_pieces.Values.Any(Alive)) SpawnPieces(p);
            Dispatch();
        }

        /// <summary>
        /// The placement for the active scene's name, or null when the host has placed no second
        /// window there.
        /// </summary>
        public static WindowPlacement Current
        {
            get
            {
                var scene = SceneManager.GetActiveScene().name;
                return _placements.FirstOrDefault(p => p.Scene == scene);
            }
        }

        /// <summary>
        /// Null both when nothing was spawned and when the clone has since been despawned, so
        /// callers need only one check.
        /// </summary>
        public static NetworkObject Spawned => _spawned != null && _spawned.IsSpawned ? _spawned : null;

        private static bool Alive(NetworkObject no) { return no != null && no.IsSpawned; }

        /// <summary>
        /// The saved pose array for a piece kind; null means no pose is stored and a default will
        /// be derived.
        /// </summary>
        private static float[] PoseOf(WindowPlacement p, uint kind)
        {
            return kind == PcHash ? p.Pc : kind == PrinterHash ? p.Printer : p.Switch;
        }

        private static void SetPose(WindowPlacement p, uint kind, float[] v)
        {
            if (kind == PcHash) p.Pc = v;
            else if (kind == PrinterHash) p.Printer = v;
            else p.Switch = v;
        }

        // =====================================================================
        // The clone
        // =====================================================================

        public static TicketStation Template()
        {
            // The first TicketStation whose object is named exactly "TicketStation" and that is
            // not a placed Building. The clone is renamed to CloneName, so it never matches here.
            foreach (var t in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<TicketStation>(), FindObjectsSortMode.None))
            {
                var ts = t.TryCast<TicketStation>();
                if (ts == null || ts.gameObject.name != "TicketStation") continue;
                // Skips stations the player has built, so the map's own station serves as the
                // template.
                if (ts.GetComponent<Building>() != null) continue;     // never a placed building
                return ts;
            }
            return null;
        }

        // Finds the map's ticket printer (not one of ours) and reads the desk off it: the printer's ancestor
        // whose parent holds the ticket computer, and that parent's computer and open-park button.
        private static bool DeskTemplates(out Transform printer, out Transform pc, out Transform openPark)
        {
            // Finds a printer that is not one of our copies and climbs from it to the object whose
            // parent holds a child named TicketComputer. That object is the printer's slot on the
            // desk, and its parent is the desk. Printers with no such ancestor are skipped. The
            // open-park button may be null.
            printer = pc = openPark = null;
            foreach (var p in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<TicketPrinterInteractable>(), FindObjectsSortMode.None))
            {
                var pr = p.TryCast<TicketPrinterInteractable>();
                // Without this check a copied printer could become the template and chain copies
                // of copies.
                if (pr == null || PieceRoot(pr.transform) != null) continue;
                var m = pr.transform;
                while (m.parent != null && Child(m.parent, "TicketComputer") == null) m = m.parent;
                if (m.parent == null) continue;
                printer = m;
                pc = Child(m.parent, "TicketComputer");
                openPark = Child(m.parent, "OpenParkButton");
                return true;
            }
            return false;
        }

        private static Transform TemplateOf(uint kind)
        {
            if (!DeskTemplates(out var printer, out var pc, out var openPark)) return null;
            // Null when the map has no desk; for the switch it can also be null when the desk has
            // no OpenParkButton.
            return kind == PcHash ? pc : kind == PrinterHash ? printer : openPark;
        }

        public static Transform Child(Transform root, string name)
        {
            // Looks only at direct children, not deeper ones, and returns the first child with
            // that exact name.
            for (var k = 0; k < root.childCount; k++)
                if (root.GetChild(k).name == name) return root.GetChild(k);
            return null;
        }

        // The desk piece an object belongs to, climbing parents, or null when the object is not part of the second desk.
        public static Transform PieceRoot(Transform t)
        {
            // Walks up the parents until it reaches one of the three piece names, so a click on
            // any sub-part resolves to its piece.
            for (var m = t; m != null; m = m.parent)
                if (m.name == PcName || m.name == PrinterName || m.name == SwitchName) return m;
            return null;
        }

        public static string PieceTitle(Transform piece) { return Russian(KindOf(piece.name)); }

        // ONE handler for the window and all three pieces; the id chooses the clone.
        public static NetworkObject CreateForNetwork(uint kind, Vector3 position, Quaternion rotation)
        {
            // Kinds PcHash..SwitchHash build a piece; Hash builds the clone; any other id gives
            // null.
            return kind == Hash ? CreateClone(position, rotation)
                : kind >= PcHash && kind <= SwitchHash ? CreatePiece(kind, position, rotation)
                : null;
        }

        public static NetworkObject CreateClone(Vector3 position, Quaternion rotation)
        {
            // Copies the whole original station, its NetworkObject included, and overwrites the
            // hash so peers route the spawn back to this handler.
            var template = Template();
            if (template == null) { Plugin.L.LogError("Second window: no TicketStation in this scene"); return null; }
            var clone = UnityEngine.Object.Instantiate(template.gameObject, position, rotation);
            clone.name = CloneName;
            var no = clone.GetComponent<NetworkObject>();
            no.GlobalObjectIdHash = Hash;
            var ts = clone.GetComponent<TicketStation>();
            if (ts != null)
            {
                // Both windows then read and change the same queue object, which Dispatch depends
                // on.
                if (template.Queue != null) ts.Queue = template.Queue;
                // Only the player staffs the second window.
                ts.CanBeUsedByStaff = false;
            }
            // The clone uses the original's queue; its own copied queue object is hidden.
            var cq = Child(clone.transform, "Queue");
            if (cq != null) cq.gameObject.SetActive(false);
            return no;
        }

        private static NetworkObject CreatePiece(uint kind, Vector3 position, Quaternion rotation)
        {
            // Hands out a copy left over from an earlier build. When none is waiting for this
            // kind, the stale copies are destroyed and a full set is built: the requested piece is
            // returned and the other two wait in _pending. For example, a request for the PC
            // builds all three pieces, returns the PC and keeps the printer and switch for the
            // next two requests.
            if (!_pending.Remove(kind, out var holder) || holder == null)
            {
                foreach (var h in _pending.Values) if (h != null) UnityEngine.Object.Destroy(h);
                _pending.Clear();
                var set = BuildSet();
                if (set == null || !set.TryGetValue(kind, out holder)) return null;
                foreach (var kv in set) if (kv.Key != kind) _pending[kv.Key] = kv.Value;
            }
            return Activate(holder, position, rotation, null);
        }

        // The desk copied as one, split into one inactive holder per piece. null when the map has no ticket desk.
        private static Dictionary<uint, GameObject> BuildSet()
        {
            if (!DeskTemplates(out var printer, out var pc, out var openPark))
            { Plugin.L.LogError("Second desk: no ticket printer/computer in this scene"); return null; }

            // The desk is the printer slot's parent, as found by DeskTemplates.
            var desk = printer.parent;
            if (_holder == null)
            {
                _holder = new("ParkEditor (inactive copies)");
                _holder.SetActive(false);
            }
            // The copy keeps the desk's child order, so each piece is found by the original's
            // sibling index.
            var tmp = UnityEngine.Object.Instantiate(desk.gameObject, _holder.transform);
            tmp.transform.SetPositionAndRotation(desk.position, desk.rotation);
            var src = new Dictionary<uint, Transform>
            {
                [PcHash]      = tmp.transform.GetChild(pc.GetSiblingIndex()),
                [PrinterHash] = tmp.transform.GetChild(printer.GetSiblingIndex())
            };
            if (openPark != null) src[SwitchHash] = tmp.transform.GetChild(openPark.GetSiblingIndex());

            var holders = new Dictionary<uint, GameObject>();
            foreach (var kv in src)
                holders[kv.Key] = Wrap(kv.Value, NameOf(kv.Key), kv.Key);
            // Each piece has already been moved out of tmp by Wrap, so destroying the rest of the
            // desk leaves the pieces intact.
            UnityEngine.Object.Destroy(tmp);

            if (holders.TryGetValue(SwitchHash, out var sw))
                try { SetupSwitch(sw); }
                catch (Exception ex) { Plugin.L.LogError($"Window 2 switch: {ex}"); UnityEngine.Object.Destroy(sw); holders.Remove(SwitchHash); }
            return holders;
        }

        // One desk part inside its own group, which carries the network object.
        private static GameObject Wrap(Transform part, string name, uint hash)
        {
            // The holder takes the part's pose before the part is reparented with world pose kept,
            // so the part sits at the holder's origin with no offset.
            var holder = new GameObject(name);
            holder.transform.SetParent(_holder.transform, false);
            holder.transform.SetPositionAndRotation(part.position, part.rotation);
            part.SetParent(holder.transform, true);

            // Removed at once, before any spawn, so the copies do not carry the original's paint
            // or identity components.
            foreach (var p in part.GetComponentsInChildren<Paintable>(true)) UnityEngine.Object.DestroyImmediate(p);
            foreach (var u in part.GetComponentsInChildren<UniqueID>(true)) UnityEngine.Object.DestroyImmediate(u);
            // The NetworkObject is added while the holder is under the inactive _holder, so it
            // starts up only after Activate.
            holder.AddComponent<NetworkObject>().GlobalObjectIdHash = hash;
            return holder;
        }

        private static NetworkObject Activate(GameObject go, Vector3 position, Quaternion rotation, float? scale)
        {
            // Unparenting from the inactive holder is what makes the copy active.
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(position, rotation);
            // A null scale keeps the holder's current scale.
            if (scale.HasValue) go.transform.localScale = Vector3.one * scale.Value;
            return go.GetComponent<NetworkObject>();
        }

        // The copied open-park button becomes the second window's switch: its settings are carried onto a plain
        // interactable whose only action is to open or close the second window.
        private static void SetupSwitch(GameObject root)
        {
            // The button model is the holder's only child after Wrap; it is shrunk to
            // SwitchModelScale of its size.
            var model = root.transform.GetChild(0);
            model.localScale = model.localScale * SwitchModelScale;
            var twin = model.GetComponent<OpenParkButtonInteractable>();
            string copy = null;
            if (twin != null)
            {
                // Serialized fields of the original button are carried over to a plain
                // InteractableBase through JSON; if either step fails, the new component keeps its
                // defaults.
                try { copy = JsonUtility.ToJson(twin); }
                catch (Exception ex) { Plugin.L.LogWarning($"Switch: copy settings: {ex.Message}"); }
                UnityEngine.Object.DestroyImmediate(twin);
            }
            var b = model.gameObject.AddComponent<InteractableBase>();
            if (copy != null)
                try { JsonUtility.FromJsonOverwrite(copy, b); }
                catch (Exception ex) { Plugin.L.LogWarning($"Switch: apply settings: {ex.Message}"); }
            b.OutlineController = model.GetComponent<OutlineController>();
            // Switches off the day-cycle, task, single-use, price and item rules that the copied
            // settings could carry, so the switch can be used any number of times, by the host
            // only.
            b.LockBehindGameState = false;
            b.EnableOutlineOnGameStage = false;
            b.CreateTaskOnEnable = false;
            b.CreateTaskOnGameStage = false;
            b.HighlightOnEnable = false;
            b.SingleUseInteraction = false;
            b.InteractionResetOnNewDay = false;
            b.InteractedToday = false;
            b.DestroyOnInteraction = false;
            b.NeedItemForInteraction = false;
            b.IsHeldInteraction = false;
            b.HasProgress = false;
            b.InteractionPrice = 0f;
            b.OnlyAllowHostInteract = true;
            try { b.LocalizedInteractionName = SwitchPrompt(); }
            catch (Exception ex) { Plugin.L.LogWarning($"Switch: prompt: {ex.Message}"); }

            // The copied listeners are switched off; the switch only toggles the second window.
            var ev = b.OnInteraction;
            if (ev == null) { ev = new(); b.OnInteraction = ev; }
            // Persistent listeners copied from the button are set to Off instead of being removed;
            // OnToggle is then the only working action.
            for (var i = 0; i < ev.GetPersistentEventCount(); i++) ev.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            ev.AddListener((Action)OnToggle);
            _switchColliders.Clear();
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) { c.enabled = true; _switchColliders.Add(c); }

            // Copied Localize components would overwrite the texts; ours write them.
            _switchTexts.Clear();
            foreach (var tmp in model.GetComponentsInChildren<TMP_Text>(true))
            {
                foreach (var c in tmp.GetComponents<Component>())
                    if (c != null && c.GetIl2CppType().Name == "Localize") UnityEngine.Object.DestroyImmediate(c);
                _switchTexts.Add(tmp);
            }
            // Sorting by name fixes which text becomes the sign at index 0.
            _switchTexts.Sort((x, y) => string.CompareOrdinal(x.name, y.name));

            // The dome of the switch is the indicator: green while the window is open, red while it is closed.
            _switchDome = null;
            // If several renderers share that name, the last one found is used.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (r.name == "DayShiftButton") _switchDome = r;
            UpdateLabel();
        }

        // Chinese codes map to traditional or simplified, other codes fall back to their base language; English otherwise.
        private static string[] TextsFor(string code)
        {
            // Worked cases: "zh-Hant" is missing from the table, starts with zh and contains Hant,
            // so it gets zh-TW; "pt-BR" is cut at the dash to "pt"; an unknown "xx" falls back to
            // en. A null code counts as en.
            if (code == null) code = "en";
            if (Texts.TryGetValue(code, out var rows)) return rows;
            if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                return Texts[code.Contains("TW", StringComparison.OrdinalIgnoreCase) || code.Contains("Hant", StringComparison.OrdinalIgnoreCase) || code.Contains("HK", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh"];
            var cut = code.IndexOf('-');
            if (cut > 0 && Texts.TryGetValue(code.Substring(0, cut), out rows)) return rows;
            return Texts["en"];
        }

        private static string LanguageCode()
        {
            // Any failure to read the current language falls back to en.
            try { return LocalizationManager.CurrentLanguageCode; }
            catch { return "en"; }
        }

        // The prompt is a term of its own in the first language source, translated for every language it holds.
        private static LocalizedString SwitchPrompt()
        {
            var sources = LocalizationManager.Sources;
            if (sources != null && sources.Count > 0)
            {
                var source = sources[0];
                // The term is created on first use and its translations are rewritten on every
                // call, one per language index of the first source, using the prompt text of each
                // language's code.
                var term = source.GetTermData(SwitchTerm, false) ?? source.AddTerm(SwitchTerm);
                var count = source.mLanguages != null ? source.mLanguages.Count : 0;
                for (var i = 0; i < count; i++)
                {
                    var code = source.mLanguages[i]?.Code;
                    term.SetTranslation(i, TextsFor(code)[3], null);
                }
            }
            // The term name becomes the returned LocalizedString; with no sources the term is not
            // created and only the name is returned.
            return SwitchTerm;
        }

        private static void OnToggle()
        {
            try
            {
                // Only the host may switch; other players get a message and nothing changes.
                if (!IsHost) { Notify?.Invoke("Открыть/закрыть второе окно может хост"); return; }
                var p = Current;
                // Without a placement for this scene there is nothing to toggle.
                if (p == null) return;
                p.Closed = !p.Closed;
                SavePlacements();
                // ApplyOpen changes the clone's availability before the label shows the new state.
                ApplyOpen();
                UpdateLabel();
                Notify?.Invoke(p.Closed ? "Второе окно кассы закрыто" : "Второе окно кассы открыто");
            }
            catch (Exception ex) { Plugin.L.LogError($"Window 2 toggle: {ex}"); }
        }

        // Writes the sign and the open/closed labels in the current language and tints the dome.
        private static void UpdateLabel()
        {
            // Drops texts destroyed with a despawned switch.
            _switchTexts.RemoveAll(t => t == null);
            var p = Current;
            // On clients, or with no placement, the status labels are left blank, their colours
            // untouched and the dome is not tinted; only the sign is written.
            var on = IsHost && p != null;
            var closed = on && p.Closed;
            var texts = TextsFor(_shownLanguage = LanguageCode());
            if (_switchTexts.Count > 0)
            {
                _switchTexts[0].text = texts[0];
                for (var i = 1; i < _switchTexts.Count; i++)
                {
                    _switchTexts[i].text = !on ? "" : closed ? texts[2] : texts[1];
                    if (on) _switchTexts[i].color = closed ? ClosedColor : OpenColor;
                }
            }
            if (_switchDome != null && on)
                Tint(_switchDome, closed ? ClosedColor : OpenColor);
        }

        private static void Tint(Renderer r, Color c)
        {
            // Renderer.materials returns this renderer's own material instances, so tinting does
            // not change other objects that share the material. Textures are cleared so the flat
            // colour shows, and emission is set to 1.5 times the colour to make it glow.
            foreach (var m in r.materials)
            {
                if (m == null) continue;
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", c * 1.5f);
                }
            }
        }

        private static void ApplyOpen()
        {
            // Does nothing until Dispatch has cached the clone's station.
            if (_cloneStation == null) return;
            var p = Current;
            // With no placement the clone counts as open.
            _cloneStation.CanBeUsedByVisitor = p == null || !p.Closed;
            _cloneStation.CanBeUsedByStaff = false;
        }

        // =====================================================================
        // Despawn / dispatch
        // =====================================================================

        // Spawns the second desk's pieces at their saved poses. A piece without a pose gets the pose of its
        // twin relative to the original window, carried over to the second window.
        private static void SpawnPieces(WindowPlacement p)
        {
            // Old pieces are despawned first, so a respawn never leaves two copies of a piece.
            DespawnPieces();
            var template = Template();
            if (template == null) return;
            var changed = false;
            foreach (var kind in PieceKinds)
            {
                if (PoseOf(p, kind) != null) continue;
                var piece = TemplateOf(kind);
                if (piece == null) continue;
                // rot turns the original's frame into the placement's yaw. For example, with the
                // original at yaw 0 and the placement at yaw 90, a piece offset (1,0,0) from the
                // original becomes (0,0,-1) from the second window.
                var rot = Quaternion.Euler(0, p.Yaw, 0) * Quaternion.Inverse(template.transform.rotation);
                SetPose(p, kind, Pose(Store.V(p.Pos) + rot * (piece.position - template.transform.position), rot * piece.rotation, 1f));
                changed = true;
            }
            if (changed) SavePlacements();
            var set = BuildSet();
            // The flag is set and no pieces spawn when the map has no desk to copy.
            if (set == null) { _piecesFailed = true; return; }

            foreach (var kind in PieceKinds)
            {
                if (!set.TryGetValue(kind, out var go)) continue;
                var pose = PoseOf(p, kind);
                // A kind with no pose, because its template was missing, is thrown away instead of
                // being spawned.
                if (pose == null) { UnityEngine.Object.Destroy(go); continue; }
                var no = Activate(go, PosOf(pose), RotOf(pose), ScaleOf(pose));
                // Spawned with destroyWithScene true, and recorded so DespawnPieces can find it.
                no.Spawn(true); _pieces[kind] = no;
            }
            Plugin.L.LogInfo($"Second desk spawned: {string.Join(", ", _pieces.Keys.Select(Russian))}");
        }

        // A piece's saved pose: world position, quaternion rotation, world scale.
        private static float[] Pose(Vector3 pos, Quaternion rot, float scale)
        {
            // Eight floats: position xyz, quaternion xyzw and then the scale.
            return new[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, scale };
        }

        private static Vector3 PosOf(float[] a) { return new(a[0], a[1], a[2]); }

        private static Quaternion RotOf(float[] a) { return new(a[3], a[4], a[5], a[6]); }

        /// <summary>
        /// A seven-element array or a non-positive scale reads as 1.
        /// </summary>
        private static float ScaleOf(float[] a) { return a.Length > 7 && a[7] > 0 ? a[7] : 1f; }

        private static void Dispatch()
        {
            // Both stations are cached between calls. A clone whose Il2Cpp pointer is zero has
            // been destroyed and is fetched again, and ApplyOpen is applied to the new one.
            if (_originalStation == null) _originalStation = Template();
            if (_cloneStation == null || _cloneStation.Pointer == IntPtr.Zero)
            {
                _cloneStation = _spawned.GetComponent<TicketStation>();
                ApplyOpen();
            }
            if (_originalStation == null || _cloneStation == null) return;
            var q = _originalStation.Queue;
            // An empty or missing queue means there is no one to dispatch.
            if (q == null || q.Queue == null || q.Queue.Count == 0) return;

            var p = Current;
            if (p != null && p.Closed)
            {
                // Any guest still heading for the closed clone is sent to the original.
                for (var i = 0; i < q.Queue.Count; i++)
                {
                    var brain = q.Queue[i];
                    // Guests are matched by native pointer, because managed wrappers of the same
                    // station need not be equal.
                    if (brain != null && brain.TargetInteraction != null && brain.TargetInteraction.Pointer == _cloneStation.Pointer)
                        brain.TargetInteraction = _originalStation;
                }
                return;
            }

            var target = q.Queue[0];
            if (target == null) return;
            var t = target.TargetInteraction;
            if (t == null) return;
            // Only the front guest is moved, and only from a busy window to a free one. For
            // example, a guest heading for the original while it has no free slot and the clone has
            // one is sent to the clone. When both windows are busy, or both are free, the guest keeps
            // the same target.
            bool originalFree = _originalStation.AreInteractionSlotsFree, cloneFree = _cloneStation.AreInteractionSlotsFree;
            TicketStation to = null;
            if (t.Pointer == _originalStation.Pointer && !originalFree && cloneFree) to = _cloneStation;
            else if (t.Pointer == _cloneStation.Pointer && !cloneFree && originalFree) to = _originalStation;
            if (to == null) return;
            target.TargetInteraction = to;
        }

        private static void Despawn()
        {
            // Cleared first so Dispatch fetches the station again after the next spawn.
            _cloneStation = null;
            if (Spawned != null) _spawned.Despawn(true);
            _spawned = null;
            DespawnPieces();
        }

        private static void DespawnPieces()
        {
            // Pieces already despawned elsewhere are skipped, then the map is cleared anyway.
            foreach (var no in _pieces.Values) if (Alive(no)) no.Despawn(true);
            _pieces.Clear();
            // The texts belonged to the despawned switch.
            _switchTexts.Clear();
        }

        // =====================================================================
        // Placement
        // =====================================================================

        // Places the clone so that its guest spot lands on the given stand point, keeping the saved turn
        // (or the original's turn for a first placement).
        public static string Place(Vector3 standPoint)
        {
            if (!IsHost) return "Второе окно ставит только хост";
            var template = Template();
            if (template == null) return "На этой карте нет кассы";
            var t = template.transform;
            var guest = Child(t, "Interaction Position");
            if (guest == null) return "У кассы нет точки для гостя";
            // The existing placement's yaw is kept; for a first placement the original's yaw is
            // used.
            var yaw = Current?.Yaw ?? t.eulerAngles.y;
            var turn = Quaternion.Euler(0f, yaw - t.eulerAngles.y, 0f);
            // The root is offset from the stand point by the original's root-to-guest offset,
            // turned by the yaw difference. With no turn and the guest 1 m in front of the root
            // along +z, the root lands at the stand point minus (0,0,1); with a 90° turn it lands
            // at the stand point plus (-1,0,0).
            Save(standPoint + turn * (t.position - guest.position), yaw);
            return "Второе окно кассы поставлено";
        }

        public static string Nudge(Vector3 delta, float dyaw)
        {
            var p = Current;
            if (p == null || !IsHost) return null;
            var template = Template();
            if (template == null) return null;
            var guest = Child(template.transform, "Interaction Position");
            var root = Store.V(p.Pos);
            var oldForward = Quaternion.Euler(0f, p.Yaw, 0f);
            // The guest spot's current world position, derived from the saved root and yaw.
            var guestPosition = root + oldForward * Quaternion.Inverse(template.transform.rotation) * (guest.position - template.transform.position);
            var yaw = p.Yaw + dyaw;
            var forward = Quaternion.Euler(0f, yaw, 0f);
            // The root is solved again for the new yaw, so turning pivots around the guest spot
            // instead of the root, and delta then moves the whole window.
            Save(guestPosition - forward * Quaternion.Inverse(template.transform.rotation) * (guest.position - template.transform.position) + delta, yaw);
            return null;
        }

        public static string Remove()
        {
            if (!IsHost) return "Убрать второе окно может только хост";
            var p = Current;
            if (p == null) return "Второго окна нет";
            // Removes the scene's placement and despawns the clone and all its pieces.
            _placements.Remove(p);
            SavePlacements();
            Despawn();
            return "Второе окно кассы убрано";
        }

        private static void Save(Vector3 rootPos, float yaw)
        {
            var scene = SceneManager.GetActiveScene().name;
            // The scene's placement is replaced; its piece poses and open/closed state carry over.
            var keep = _placements.FirstOrDefault(x => x.Scene == scene);
            _placements.RemoveAll(x => x.Scene == scene);
            _placements.Add(new()
            {
                Scene = scene, Pos = Store.V(rootPos), Yaw = yaw,
                Pc = keep?.Pc, Printer = keep?.Printer, Switch = keep?.Switch,
                Closed = keep?.Closed ?? false
            });
            SavePlacements();
            // The clone is not respawned here; a short delay is set on _respawnAt instead.
            _respawnAt = Time.unscaledTime + 0.4f;
        }

        // Copies the second-window placement of another scene onto the active one: positions go through map,
        // rotations compose with turn, scales are kept. The saved file is backed up first. Host only.
        public static bool CopyPlacement(string fromScene, Func<Vector3, Vector3> map, Quaternion turn)
        {
            if (!IsHost) return false;
            var p = _placements.FirstOrDefault(x => x.Scene == fromScene);
            if (p == null) return false;
            var scene = SceneManager.GetActiveScene().name;
            try
            {
                // A failed backup is ignored and the copy goes ahead.
                if (File.Exists(FilePath)) File.Copy(FilePath, Path.Combine(Plugin.DataDir, "window2.before-copy.json"), true);
            }
            catch { }
            _placements.RemoveAll(x => x.Scene == scene);
            _placements.Add(new()
            {
                Scene = scene, Pos = Store.V(map(Store.V(p.Pos))), Yaw = (p.Yaw + turn.eulerAngles.y) % 360f,
                Pc = mapPose(p.Pc), Printer = mapPose(p.Printer), Switch = mapPose(p.Switch), Closed = p.Closed
            });
            SavePlacements();
            _respawnAt = Time.unscaledTime + 0.2f;
            return true;

            // A missing pose stays missing, so SpawnPieces derives it later on the new map.
            float[] mapPose(float[] a)
            {
                return a == null ? null
                    : Pose(map(PosOf(a)), turn * RotOf(a), ScaleOf(a));
            }
        }

        // Stores a second-desk piece's new pose and queues a respawn of the pieces. Host only.
        public static string SetPiecePose(Transform piece, Vector3 pos, Quaternion rot, float scale)
        {
            if (!IsHost) return "Второе окно и его вещи двигает только хост";
            var p = Current;
            if (p == null) return null;
            // The piece kind comes from the object's name, so the caller should pass the piece
            // root that PieceRoot returns.
            SetPose(p, KindOf(piece.name), Pose(pos, rot, scale));
            SavePlacements();
            // Only the pieces are respawned, not the clone.
            _respawnPiecesAt = Time.unscaledTime + 0.4f;
            return null;
        }

        // Drops a piece's saved pose, so the next respawn puts it back at its default spot by the window.
        public static string ResetPiece(Transform piece)
        {
            if (!IsHost) return "Второе окно и его вещи двигает только хост";
            var p = Current;
            if (p == null) return null;
            var kind = KindOf(piece.name);
            // Clearing the pose makes SpawnPieces derive it from the original desk again.
            SetPose(p, kind, null);
            SavePlacements();
            _respawnPiecesAt = Time.unscaledTime + 0.1f;
            return "Вернул на место у окна 2: " + Russian(kind);
        }

        // The clone's guest spot, staff spot and exit point with their labels, for the preview.
        public static List<(Vector3 pos, string tip)> PreviewPoints()
        {
            // Empty while no clone is spawned; points whose child object is missing are left out.
            var r = new List<(Vector3 pos, string tip)>();
            var clone = Spawned;
            if (clone == null) return r;
            var t = clone.transform;
            var stand = Child(t, "Interaction Position");
            var placement = Current;
            if (stand != null) r.Add((stand.position, placement != null && placement.Closed ? "ГОСТЬ (окно 2 закрыто)" : "ГОСТЬ (окно 2)"));
            var work = Child(t, "Staff Spot");
            if (work != null) r.Add((work.position, "КАССИР 2 (только игрок)"));
            var exit = Child(t, "Exit Point");
            if (exit != null) r.Add((exit.position, "выход 2"));
            return r;
        }
    }
}
