using System;
using Welrelor.Indoor.Game.Ride;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    // The in-ride settings menu. It only sees a Model of closures, so each caller composes
    // the controls its ride supports; a missing closure hides its row.
    public sealed class SettingsPanel : VisualElement
    {
        public sealed class Model
        {
            public Func<bool> Paused;
            public Action TogglePause;
            public Func<FollowCamera.View> View;
            public Action<FollowCamera.View> SetView;
            public Func<float> ClimbResistance;
            public Action<float> SetClimbResistance;
            public Func<int> PowerAverage;
            public Action<int> SetPowerAverage;
            public Action OpenDevices;
            // Connection words for the Devices head: a trainer and a heart-rate strap are each independent.
            public Func<string> Trainer;
            public Func<string> HeartRate;
            public Func<bool> PowerTrace;
            public Action TogglePowerTrace;
            public Func<bool> Erg;       // presence = ERG is offered
            public Action ToggleErg;
            public Action SwitchRoute;   // lobby to pick another routed ride
            public Action SwitchWorkout; // lobby to pick another workout
            public Action LeaveRoute;    // drive free-road
            public Func<string> ResistanceNote; // the climb response in force, as a tooltip on its head
            public Func<(string text, bool ready)> Status; // the connection pill at the head's end
            // Pace groups; null hides the section.
            public PaceGroup.Def[] PaceGroups;
            public Func<PaceGroup.Def> ActivePace;
            public Action<PaceGroup.Def> JoinPace;
            public Action LeavePace;
            public Action<PaceGroup.Def, float> StepPace;
            public Func<PaceGroup.Def, float> PaceKmh; // the speed shown for a group
        }

        readonly Model m;
        readonly VisualElement card;
        bool climbOpen, paceOpen, leaveAsk;

        public SettingsPanel(Model model)
        {
            m = model;
            AddToClassList("settings");
            // The full-size root lets clicks pass through to the ride; only the card inside takes
            // them.
            pickingMode = PickingMode.Ignore;
            card = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            card.AddToClassList("setmenu");
            Add(card);
            // Re-rendering on attach picks up any change to the Model while the panel was off
            // screen.
            RegisterCallback<AttachToPanelEvent>(_ => Render());
            Render();
        }

        public void Refresh() => Render();

        // Escape backs out one level: an open sub-section folds back to the head first.
        public bool CloseSub()
        {
            // Returns false when nothing was folded, so the caller can treat Escape as closing the
            // whole menu.
            if (!climbOpen && !paceOpen && !leaveAsk) return false;
            climbOpen = paceOpen = leaveAsk = false;
            Render();
            return true;
        }

        void Render()
        {
            card.Clear();
            // Everything is rebuilt from the Model on each call, so the open flags and the
            // closures are the only state that lasts between renders.
            card.Add(Ui.Text("SETTINGS", "setmenu-hd"));

            // The connection, at the head's end: the word that tells the rider where his power comes from.
            if (m.Status != null)
            {
                var (word, ready) = m.Status();
                var status = Ui.Box("setstatus", ready ? "on" : "off");
                status.Add(Ui.Box("setstatus-dot", ready ? "on" : "off"));
                status.Add(Ui.Text(word, "setstatus-text"));
                card.Add(status);
            }

            if (m.SwitchRoute != null) card.Add(Row("map-pin", "Ride a route", null, m.SwitchRoute));

            if (m.LeaveRoute != null)
            {
                // The first tap only asks; the road row below must be tapped before LeaveRoute
                // runs, and tapping here again cancels.
                card.Add(Row("route-off", leaveAsk ? "Leave this route?" : "Leave route", leaveAsk ? "cancel" : null,
                    () => { leaveAsk = !leaveAsk; Render(); }));
                if (leaveAsk)
                {
                    var ask = Row("road", "Back to the open road", null, () => { leaveAsk = false; m.LeaveRoute(); });
                    ask.AddToClassList("setrow-confirm");
                    card.Add(ask);
                }
            }
            if (m.SwitchWorkout != null)
                card.Add(Row("stretching", "Workout", null, m.SwitchWorkout));

            if (m.Erg != null)
                card.Add(Row("bolt", "ERG", m.Erg() ? "on" : "off", () => { m.ToggleErg(); Render(); }));

            if (m.PaceGroups != null)
            {
                // Reference equality against the Def instances in PaceGroups picks out the
                // selected row, so ActivePace must hand back one of those same objects.
                PaceGroup.Def active = m.ActivePace?.Invoke();
                card.Add(Row("users", "Pace group", active?.Id ?? "off", () => { paceOpen = !paceOpen; Render(); }));
                if (paceOpen)
                {
                    foreach (var def in m.PaceGroups)
                    {
                        var row = Ui.Box("pg", "clickable");
                        if (active == def) row.AddToClassList("sel");
                        // Tap the row to ride with the group, or to leave it when it is the one joined;
                        // the step buttons move its w/kg down or up.
                        row.RegisterCallback<ClickEvent>(_ =>
                        {
                            // Active is captured when the list is built; the Render after each
                            // change rebuilds rows, so the closure never sees a stale group for
                            // long.
                            if (active == def) m.LeavePace();
                            else m.JoinPace(def);
                            paceOpen = false;
                            Render();
                        });
                        var badge = Ui.Text(def.Id, "pg-badge");
                        if (ColorUtility.TryParseHtmlString(def.Colour, out var c)) badge.style.backgroundColor = c;
                        row.Add(badge);

                        var main = Ui.Box("pg-main");
                        main.pickingMode = PickingMode.Ignore; // clicks on the text fall through to the row
                        main.Add(Ui.Text(def.Name, "pg-name"));
                        // PaceKmh is called for every group without a null check, so it is
                        // required whenever PaceGroups is set.
                        main.Add(Ui.Text($"{PaceGroup.FormatWkg(def.Wkg)} w/kg · ~{m.PaceKmh(def):0} km/h", "pg-sub"));
                        row.Add(main);
                        row.Add(Step("−", -0.1f));
                        row.Add(Step("+", 0.1f));
                        card.Add(row);

                        // A step press changes the group's pace without joining or leaving it.
                        Button Step(string text, float delta)
                        {
                            var step = Ui.Action(text, () => { m.StepPace(def, delta); Render(); }, "pg-step");
                            // Without this the click would bubble to the row and join or leave the
                            // group as well as stepping it.
                            step.RegisterCallback<ClickEvent>(e => e.StopPropagation());
                            return step;
                        }
                    }
                    if (active != null)
                    {
                        card.Add(Row("logout", "Leave group", null, () => { m.LeavePace(); paceOpen = false; Render(); }));
                    }
                }
            }

            // Pause, climb resistance, power average and camera rows are always shown, so those
            // closures must never be null.
            card.Add(Row(m.Paused() ? "player-play" : "player-pause", "Pause / resume", null, () => { m.TogglePause(); Render(); }));
            if (m.OpenDevices != null)
            {
                card.Add(Row("bike", "Trainer", m.Trainer?.Invoke() ?? "connect", m.OpenDevices));
                card.Add(Row("heartbeat", "Heart rate", m.HeartRate?.Invoke() ?? "connect", m.OpenDevices, "setrow-hr"));
            }

            // Drag to soften the climbing when the bike can't take the gradient — arms fatigue first then.
            // The response in force is the row's tooltip; it changes with the trainer, so it reads live.
            var climb = Row("mountain", "Climb resistance", $"{m.ClimbResistance() * 100f:0}%", () => { climbOpen = !climbOpen; Render(); });
            climb.tooltip = m.ResistanceNote?.Invoke();
            card.Add(climb);
            if (climbOpen)
            {
                var slider = new Slider(0f, 100f, SliderDirection.Horizontal)
                {
                    // The value set is rounded to 5% notches.
                    value = m.ClimbResistance() * 100f,
                };
                slider.AddToClassList("setslider");
                slider.RegisterValueChangedCallback(e =>
                {
                    // Slider runs 0 to 100 while the model holds a fraction: 37 rounds to 35 and
                    // is stored as 0.35. Only the value label is patched, since a full Render
                    // would rebuild the slider mid-drag.
                    m.SetClimbResistance(Mathf.Round(e.newValue / 5f) * 0.05f);
                    var value = card.Q<Label>("climb-value");
                    if (value != null) value.text = $"{m.ClimbResistance() * 100f:0}%";
                });
                card.Add(slider);
            }
            card.Add(Row("wave-sine", "Power average", $"{m.PowerAverage()} s", () => { m.SetPowerAverage(PowerAverage.Next(m.PowerAverage())); Render(); }));
            if (m.PowerTrace != null)
                card.Add(Row("chart-line", "Power trace", m.PowerTrace() ? "on" : "off", () => { m.TogglePowerTrace(); Render(); }));
            // The camera cycles through eight views and wraps from the last back to the first, so
            // View must have exactly eight values numbered 0 to 7.
            card.Add(Row("camera", "Camera", FollowCamera.Label(m.View()), () => { m.SetView((FollowCamera.View)(((int)m.View() + 1) % 8)); Render(); }));
        }

        // A settings head row: icon, name, and its value set at the right.
        static VisualElement Row(string icon, string name, string value, Action onClick, string extra = null)
        {
            // The row is a button with empty text; icon, name and value are added as children.
            var row = Ui.Action("", onClick, "setrow");
            if (extra != null) row.AddToClassList(extra);
            row.Add(Ui.Icon(icon, "setrow-icon"));
            row.Add(Ui.Text(name, "setrow-name"));
            if (value != null)
            {
                var label = Ui.Text(value, "setrow-value");
                // The label is found by this name while dragging, so the check must match the name
                // passed for the climb row.
                if (name == "Climb resistance") label.name = "climb-value"; // retotalled on drag
                row.Add(label);
            }
            return row;
        }
    }
}
