/*
 * Builds a UI Toolkit debug panel: a scrollable card of rows, chips and sliders that read and
 * write an AdminSettings instance. A row or chip press goes through Set, which applies the change,
 * calls the onChanged callback and rebuilds the whole card with Render. A slider drag writes its
 * value, updates its own readout and calls onChanged without a rebuild, so the slider under the
 * pointer survives. Public delegates (copy hooks, Visual QA, briefing, device rows) are filled in
 * by the host, and Render leaves out the sections whose hook it checks and finds null. The device
 * comparison box is recreated by each Render and filled by UpdateDevice, which the host can also
 * call on its own to refresh it in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    // The bare-bones testing knobs. Everything here is plain state on AdminSettings.
    public sealed class AdminPanel : VisualElement
    {
        /// <summary>
        /// The settings every control reads and writes; the panel keeps no copy of their values, so
        /// Render always shows what is on this object right now.
        /// </summary>
        readonly Admin.AdminSettings a;
        /// <summary>
        /// Called after every change, both from Set and from each slider's value callback.
        /// </summary>
        readonly Action changed;
        /// <summary>
        /// The ScrollView that every Render clears and refills; both scrollbars are hidden.
        /// </summary>
        readonly VisualElement card;

        /// <summary>
        /// Only checked when Render runs: the copy-view row appears if this is non-null then, and
        /// the string it returns replaces the row's arrow.
        /// </summary>
        public System.Func<string> CopyView;

        // The route briefing: the facts a demo needs, ready to read off.
        public System.Func<Route.RouteBriefing> Briefing;
        /// <summary>
        /// Expand state for the briefing and QA sections; it lives on the panel, not on the
        /// settings, and survives each Render.
        /// </summary>
        bool briefingOpen;
        bool qaOpen;

        /// <summary>Start a visual-QA flyover scenario from its button.</summary>
        public System.Action<Ride.VisualQa.Scenario> StartQa;

        /// <summary>Jump the running scenario to a frame's distance in metres. Null hides the frame
        /// stops.</summary>
        public System.Action<float> JumpTo;

        /// <summary>
        /// Last strings returned by the copy hooks, shown as each row's value; while null the row
        /// shows an arrow.
        /// </summary>
        string copyState;
        string lineCopy;
        string handsCopy;

        public System.Func<string> CopyLine;
        public System.Func<string> CopyHands;
        public System.Func<string> CopyScreen;
        string screenCopy;

        /// <summary>
        /// Render runs inside the constructor, so delegates assigned afterwards only show up after
        /// Refresh or the next press.
        /// </summary>
        public AdminPanel(Admin.AdminSettings settings, Action onChanged)
        {
            a = settings;
            changed = onChanged;
            AddToClassList("admin");
            // Position picking lets the panel itself receive pointer events.
            pickingMode = PickingMode.Position;
            card = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            card.AddToClassList("setmenu");
            Add(card);
            Render();
        }

        /// <summary>Redraw the settings card (after something other than a row press changed them).</summary>
        public void Refresh() { Render(); }

        /// <summary>
        /// Order matters: the change must land before changed() reports it and before Render reads
        /// the settings back to redraw.
        /// </summary>
        void Set(Action change)
        {
            change();
            changed();
            Render();
        }

        void Render()
        {
            // Clearing drops every child, including the previous device box and all sliders, so
            // every closure below is built fresh against the current settings.
            card.Clear();
            card.Add(Ui.Text("DEBUG · ADMIN", "setmenu-hd"));
            card.Add(Row("steering-wheel", "Drive itself", a.DriveItself ? "on" : "off", () => Set(() => a.DriveItself = !a.DriveItself)));

            // The two chips are exclusive: exactly one is marked on, according to HoldWatts.
            var mode = Ui.Box("admin-chips");
            mode.Add(Chip("Hold speed", !a.HoldWatts, () => Set(() => a.HoldWatts = false)));
            mode.Add(Chip("Hold watts", a.HoldWatts, () => Set(() => a.HoldWatts = true)));
            card.Add(mode);

            // Only the slider for the current mode is built: watts run 0 to 1200, speed 5 to 500
            // km/h.
            card.Add(a.HoldWatts
                ? Slider("Watts", a.Watts, 0f, 1200f, v => a.Watts = v, "0 W")
                : Slider("Speed", a.SpeedKmh, 5f, 500f, v => a.SpeedKmh = v, "0 km/h"));

            card.Add(Row("view-360-arrow", "Free camera", a.FreeCamera ? "on · Tab" : "off · Tab", () => Set(() => a.FreeCamera = !a.FreeCamera)));
            card.Add(Row("snowflake", "Freeze world", a.Freeze ? "on" : "off", () => Set(() => a.Freeze = !a.Freeze)));
            card.Add(Row("tags", "Object labels", a.ObjectLabels ? "on" : "off", () => Set(() => a.ObjectLabels = !a.ObjectLabels)));
            card.Add(Row("gauge", "FPS counter", a.ShowFps ? "on" : "off", () => Set(() => a.ShowFps = !a.ShowFps)));
            // Each press steps to the next profile name via Next, wrapping at the end.
            card.Add(Row(
                "adjustments-horizontal", "Graphics",
                Admin.GraphicsQuality.Label(a.Quality) + (Admin.GraphicsQuality.ShadowsOff ? " · no shadows" : ""),
                () => Set(() => a.Quality = Next(Admin.GraphicsQuality.Profiles, a.Quality))));

            // Device lab: how the chosen device's budgets compare with this scene.
            card.Add(Row("devices", "Preview as device", Admin.DeviceLab.Label(a.Device),
                () => Set(() => a.Device = Admin.DeviceLab.Next(a.Device))));
            // A fresh, empty box on each Render; UpdateDevice then builds its rows because its
            // child count no longer matches.
            deviceBox = Ui.Box("devlab");
            card.Add(deviceBox);
            UpdateDevice();

            card.Add(Row("sun-moon", "World mood", Admin.WorldMood.Label(a.Mood),
                () => Set(() => a.Mood = Next(Admin.WorldMood.Moods, a.Mood))));
            // The slider works in percent while the setting holds a factor: 150 on the slider
            // stores 1.5. The quotes in "0'%'" keep the percent sign literal; an unquoted % would
            // make the format multiply by 100 again.
            card.Add(Slider("Sun", a.Sun * 100f, 0f, 200f, v => a.Sun = v / 100f, "0'%'"));
            card.Add(Slider("Sky / ambient", a.Sky * 100f, 0f, 200f, v => a.Sky = v / 100f, "0'%'"));
            card.Add(Slider("Exposure", a.Exposure * 100f, 40f, 200f, v => a.Exposure = v / 100f, "0'%'"));
            // A null value means the row shows no value text.
            card.Add(Row("bulb", "Reset light", null,	() => Set(() => { a.Sun = 1f; a.Sky = 1f; a.Exposure = 1f; })));
            // Copying changes no setting, so this row skips Set and changed() and only redraws to
            // show the returned string.
            if (CopyView != null)
                card.Add(Row("link", "Copy view link", copyState ?? "↗", () =>
                {
                    copyState = CopyView();
                    Render();
                }));
            card.Add(Row("route-2", "Riding line", a.ShowLine ? "shown" : "hidden", () => Set(() => a.ShowLine = !a.ShowLine)));
            // The riding-line sliders are built only while the line is shown.
            if (a.ShowLine)
            {
                var lanes = Slider("Lane", a.Line.LaneM, -1f, 4f, v => a.Line.LaneM = v, "0.0 m");
                lanes.tooltip = "Where the rider rides on a straight: metres right of the road's centre.";
                card.Add(lanes);
                var cut = Slider("Corner cut", a.Line.Aggression, 0f, 3f, v => a.Line.Aggression = v, "0.00×");
                cut.tooltip = "How hard the line cuts across a bend's inside: 1 = the smoothed road, more = harder.";
                card.Add(cut);
                var win = Slider("Look ahead", a.Line.WindowM, 4f, 40f, v => a.Line.WindowM = v, "0 m");
                win.tooltip = "How early a bend starts and how late it ends: the averaging window, ± metres.";
                card.Add(win);
                var ease = Slider("Ease", a.Line.EaseM, 0f, 20f, v => a.Line.EaseM = v, "0 m");
                ease.tooltip = "Second smoothing pass: how softly the line slides across the road.";
                card.Add(ease);
                var min = Slider("Left limit", a.Line.MinM, -3f, 0f, v => a.Line.MinM = v, "0.0 m");
                min.tooltip = "Furthest left of the centre the line may go (in left bends).";
                card.Add(min);
                var max = Slider("Right limit", a.Line.MaxM, 0.5f, 4.4f, v => a.Line.MaxM = v, "0.0 m");
                max.tooltip = "Furthest right of the centre the line may go (the road's half width is 4.5 m).";
                card.Add(max);
                var vary = Slider("Variety", a.Line.Variety, 0f, 1f, v => a.Line.Variety = v, "0.00");
                vary.tooltip = "How differently each bend is taken: 0 = all alike, 1 = some cut twice as hard as others, the lane wandering.";
                card.Add(vary);
                // With no CopyLine hook the invoke yields null and the row goes back to its arrow.
                card.Add(Row("copy", "Copy line settings", lineCopy ?? "↗",
                    () => { lineCopy = CopyLine?.Invoke(); Render(); }));
                // Replaces the whole line settings with their defaults in one assignment.
                card.Add(Row("rotate", "Reset line", null,
                    () => Set(() => a.Line = Route.RoutePath.LineSettings.Default)));
            }
            card.Add(Row("device-watch", "Head unit screen", a.ShowScreen ? "shown" : "hidden",
                () => Set(() => a.ShowScreen = !a.ShowScreen)));
            if (a.ShowScreen)
            {
                // ScreenSlider adds to the card itself, so these calls need no card.Add.
                ScreenSlider("Screen forward", a.Screen.AlongMm, -80f, 80f,
                    v => a.Screen.AlongMm = v, "0 mm", "Move the screen ahead (+) or back along the bike.");
                ScreenSlider("Screen across", a.Screen.AcrossMm, -40f, 40f,
                    v => a.Screen.AcrossMm = v, "0 mm", "Move the screen right (+) or left.");
                ScreenSlider("Screen up", a.Screen.UpMm, -40f, 40f,
                    v => a.Screen.UpMm = v, "0 mm", "Move the screen up (+) or down.");
                ScreenSlider("Screen size", a.Screen.Scale, 0.4f, 2.5f,
                    v => a.Screen.Scale = v, "0.00×", "Scale the screen rectangle.");
                ScreenSlider("Face depth", a.Screen.DepthMm, 1f, 60f,
                    v => a.Screen.DepthMm = v, "0 mm", "How thick a slab of the unit, around the screen's plane, is painted as the screen.");
                card.Add(Row("copy", "Copy screen settings", screenCopy ?? "↗",
                    () => { screenCopy = CopyScreen?.Invoke(); Render(); }));
                card.Add(Row("rotate", "Reset screen", null,
                    () => Set(() => a.Screen = Rider.BikeComputer.ScreenSettings.Default)));
            }
            card.Add(Row("hand-grab", "Hands", a.ShowHands ? "shown" : "hidden", () => Set(() => a.ShowHands = !a.ShowHands)));
            if (a.ShowHands)
            {
                HandSlider("Point forward", a.Hands.Forward, 0f, 1.5f, v => a.Hands.Forward = v, "0.00", "How much the hand points along the bar (with Point down: its direction).");
                HandSlider("Point down", a.Hands.Down, -0.5f, 1.5f, v => a.Hands.Down = v, "0.00", "How much the hand points down the hood.");
                HandSlider("Palm down", a.Hands.PalmDown, -0.5f, 1.5f, v => a.Hands.PalmDown = v, "0.00", "Palm roll: how much the palm faces down (with Palm in).");
                HandSlider("Palm in", a.Hands.PalmIn, -0.5f, 1.5f, v => a.Hands.PalmIn = v, "0.00", "Palm roll: how much the palm faces in toward the bike.");
                HandSlider("Palm off hood", a.Hands.PalmOffMm, 0f, 40f, v => a.Hands.PalmOffMm = v, "0.0 mm", "Palm centre's distance off the hood top, along the way the palm faces.");
                HandSlider("Hand forward", a.Hands.AlongMm, -40f, 40f, v => a.Hands.AlongMm = v, "0.0 mm", "Move the whole hand forward (+) or back along the hood.");
                HandSlider("Hand in", a.Hands.InMm, -30f, 30f, v => a.Hands.InMm = v, "0.0 mm", "Move the whole hand in toward the bike (+) or out.");
                HandSlider("Hand up", a.Hands.UpMm, -30f, 30f, v => a.Hands.UpMm = v, "0.0 mm", "Move the whole hand up (+) or down.");
                HandSlider("Natural grip", a.Hands.Natural, 0f, 1f, v => a.Hands.Natural = v, "0.00", "1: fingers simply curl by the angles below (a calm, normal hand). 0: each finger also closes further until it touches the hood.");
                HandSlider("Finger spread", a.Hands.Fan, 0f, 1.5f, v => a.Hands.Fan = v, "0.00", "How far the fingers fan apart (1 = the rig's own spread).");
                HandSlider("Finger knuckle", a.Hands.Knuckle, 0f, 90f, v => a.Hands.Knuckle = v, "0°", "Finger curl at the knuckle.");
                HandSlider("Finger middle", a.Hands.Middle, 0f, 110f, v => a.Hands.Middle = v, "0°", "Finger curl at the middle joint.");
                HandSlider("Finger tip", a.Hands.Tip, 0f, 90f, v => a.Hands.Tip = v, "0°", "Finger curl at the last joint.");
                HandSlider("Thumb base", a.Hands.ThumbBase, 0f, 90f, v => a.Hands.ThumbBase = v, "0°", "Thumb curl at its base.");
                HandSlider("Thumb middle", a.Hands.ThumbMid, 0f, 90f, v => a.Hands.ThumbMid = v, "0°", "Thumb curl at its middle joint.");
                HandSlider("Thumb tip", a.Hands.ThumbTip, 0f, 90f, v => a.Hands.ThumbTip = v, "0°", "Thumb curl at its tip.");
                HandSlider("Wrap extra", a.Hands.WrapExtra, 0f, 90f, v => a.Hands.WrapExtra = v, "0°", "How much further than the curl a finger may close to reach the bar (0 = exactly the curl above).");
                HandSlider("Finger stop", a.Hands.StopMm, 0f, 20f, v => a.Hands.StopMm = v, "0.0 mm", "A closing finger stops this close to the bar's surface.");
                HandSlider("Finger rest", a.Hands.ClearMm, 0f, 25f, v => a.Hands.ClearMm = v, "0.0 mm", "Once curled, a finger this close to the bar counts as touching it.");
                card.Add(Row("copy", "Copy hand settings", handsCopy ?? "↗",
                    () => { handsCopy = CopyHands?.Invoke(); Render(); }));
                card.Add(Row("rotate", "Reset hands", null,
                    () => Set(() => a.Hands = Rider.RiderPose.HandSettings.Default)));
            }

            // Visual QA: flyover scenarios, each with stops at fixed distances.
            if (StartQa != null)
            {
                // Read at render time; the row shows the active scenario's label, or "off" when
                // none is running.
                var at = Ride.VisualQa.Active;
                // Only toggles the section open or shut; no setting changes, so changed() is not
                // called.
                card.Add(Row("eye-check", "Visual QA", at?.Label ?? "off", () => { qaOpen = !qaOpen; Render(); }));
                if (qaOpen)
                {
                    var box = Ui.Box("admin-chips", "admin-wrap");
                    foreach (var s in Ride.VisualQa.Scenarios)
                    {
                        var scenario = s;
                        // Starting a scenario does not redraw the panel here, so the chip
                        // highlight and the frame stops follow on the next Render or Refresh.
                        box.Add(Chip(s.Label, s == at, () => StartQa(scenario)));
                    }
                    card.Add(box);

                    // A stop per frame, so "what does THIS look like" is one press away while running.
                    if (at != null && JumpTo != null)
                    {
                        var frames = Ui.Box("admin-chips", "admin-wrap");
                        foreach (var f in at.Frames)
                        {
                            var stop = f.DistanceM;
                            // The distance is shown in kilometres with at most one decimal: a stop
                            // at 12500 m reads "12.5 km", one at 12000 m reads "12 km".
                            frames.Add(Chip($"{f.Label} {stop / 1000f:0.#} km", false, () => JumpTo(stop)));
                        }
                        card.Add(frames);
                    }
                }
            }

            if (Briefing != null)
            {
                // The briefing is fetched on every Render, and the toggle below captures this
                // result.
                var b = Briefing();
                var name = b?.Name ?? "No route";
                // Names longer than 12 characters are cut to their first 11, trailing spaces
                // trimmed, plus an ellipsis: "Alpine Loop Classic" becomes "Alpine Loop…". A name
                // of exactly 12 is kept whole.
                if (name.Length > 12) name = name.Substring(0, 11).TrimEnd() + "…";
                // The section can only open while a briefing exists; with a null briefing a press
                // leaves it closed.
                card.Add(Row("notes", "Route briefing", name, () => { briefingOpen = !briefingOpen && b != null; Render(); }));
                if (briefingOpen && b != null)
                {
                    var box = Ui.Box("admin-brief");
                    // Local helper that appends one label and value pair to the briefing box.
                    void Fact(string label, string value)
                    {
                        var row = Ui.Box("admin-brief-row");
                        row.Add(Ui.Text(label, "setrow-name"));
                        row.Add(Ui.Text(value, "setrow-value"));
                        box.Add(row);
                    }
                    Fact("Distance", b.Distance);
                    Fact("Ascent", $"{b.Ascent} m");
                    Fact("Steepest", $"+{b.MaxClimbPercent}% / −{b.MaxDescentPercent}%");
                    Fact("Climbing", b.ClimbingDistance);
                    Fact("Surface", b.SurfaceLine(3));
                    Fact("Map", b.MapLine(5));
                    card.Add(box);
                }
            }
        }

        /// <summary>
        /// Picks the option after the current one, wrapping: with three options and current at
        /// index 2, (2 + 1) % 3 gives 0. A value not in the list gives IndexOf −1, so the first
        /// option is picked. An empty array would divide by zero.
        /// </summary>
        static string Next(string[] options, string current)
        {
            var i = System.Array.IndexOf(options, current);
            return options[(i + 1) % options.Length];
        }

        /// <summary>
        /// The whole row is one clickable action with empty text; the icon, name and optional value
        /// are added as its children.
        /// </summary>
        VisualElement Row(string icon, string label, string value, Action onClick)
        {
            var c = Ui.Action("", onClick, "setrow", "setrow-admin");
            c.Add(Ui.Icon(icon, "setrow-icon"));
            c.Add(Ui.Text(label, "setrow-name"));
            if (value != null) c.Add(Ui.Text(value, "setrow-value"));
            return c;
        }

        /// <summary>
        /// The "on" class marks the selected chip.
        /// </summary>
        static Button Chip(string text, bool on, Action onClick)
        {
            var b = Ui.Action(text, onClick, "pickfilter");
            if (on) b.AddToClassList("on");
            return b;
        }

        /// <summary>
        /// Returns the slider's containing box, so callers set the tooltip on the whole block.
        /// Dragging never calls Render, so the slider keeps the pointer; the readout label is
        /// captured and updated directly.
        /// </summary>
        VisualElement Slider(string label, float value, float min, float max, Action<float> set, string format)
        {
            var box = Ui.Box("admin-slider");
            var head = Ui.Box("admin-slider-hd");
            head.Add(Ui.Text(label, "setrow-name"));
            var readout = Ui.Text(value.ToString(format), "setrow-value");
            head.Add(readout);
            // The start value is set in the initializer, before the callback is registered, so
            // building the slider does not fire changed().
            var s = new Slider(min, max) { value = value };
            s.AddToClassList("setslider");
            s.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                readout.text = e.newValue.ToString(format);
                changed();
            });
            box.Add(head);
            box.Add(s);
            return box;
        }

        /// <summary>
        /// Builds a slider, sets a tooltip on the whole block and adds it to the card.
        /// </summary>
        void ScreenSlider(string label, float value, float min, float max, Action<float> set,
            string format, string tip)
        {
            var s = Slider(label, value, min, max, set, format);
            s.tooltip = tip;
            card.Add(s);
        }

        /// <summary>
        /// Same as ScreenSlider, used for the hand controls.
        /// </summary>
        void HandSlider(string label, float value, float min, float max, Action<float> set,
            string format, string tip)
        {
            var s = Slider(label, value, min, max, set, format);
            s.tooltip = tip;
            card.Add(s);
        }

        /// <summary>
        /// Supplies the comparison rows for the chosen device; a null result hides the device box.
        /// </summary>
        public System.Func<List<Admin.DeviceLab.Row>> DeviceRows;
        VisualElement deviceBox;

        /// <summary>The device budget comparison, redrawn when the candidate moves. Rows are built once
        /// per row count and refreshed in place.</summary>
        public void UpdateDevice()
        {
            // Guards against a call before Render has created the box.
            if (deviceBox == null) return;
            // The box hides when no device is chosen, when the hook is unset or when it returns
            // null.
            var rows = a.Device == null ? null : DeviceRows?.Invoke();
            deviceBox.style.display = rows == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (rows == null) return;
            var preset = Admin.DeviceLab.ById(a.Device);
            var (state, headline) = Admin.DeviceLab.Verdict(rows);
            // The layout is one verdict label plus one row per entry, so four rows need five
            // children. The children are rebuilt only when that count differs; otherwise the
            // existing labels are reused and only their text and classes change.
            if (deviceBox.childCount != rows.Count + 1)
            {
                deviceBox.Clear();
                deviceBox.Add(Ui.Text("", "devlab-verdict"));
                foreach (var _ in rows)
                {
                    var r = Ui.Box("devlab-row");
                    r.Add(Ui.Text("", "devlab-label"));
                    r.Add(Ui.Text("", "devlab-value"));
                    r.Add(Ui.Text("", "devlab-budget"));
                    deviceBox.Add(r);
                }
            }
            // These casts depend on the layout built above: child 0 is the verdict label, and each
            // row holds its label, value and budget at indices 0, 1 and 2.
            var verdict = (Label)deviceBox[0];
            verdict.text = headline;
            verdict.tooltip = preset.Name + " — " + preset.Note;
            // Only the class matching state is switched on; a state outside these three leaves all
            // three off.
            foreach (var c in new[] { "pass", "fail", "unknown" })
                verdict.EnableInClassList("devlab-" + c, c == state);
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var r = deviceBox[i + 1];
                r.tooltip = row.Note;
                ((Label)r[0]).text = row.Label;
                ((Label)r[2]).text = row.Budget;
                var value = (Label)r[1];
                value.text = row.Value;
                // Ok is a nullable flag: true marks the value ok, false over budget and null not
                // applicable, and each class is switched on or off so a reused label drops its old
                // state.
                value.EnableInClassList("devlab-ok", row.Ok == true);
                value.EnableInClassList("devlab-over", row.Ok == false);
                value.EnableInClassList("devlab-na", row.Ok == null);
            }
        }
    }
}
