using System;
using System.Linq;
using Welrelor.Indoor.Game.Trainers;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The devices card: the trainer, the heart-rate strap, the
    /// connect-automatically toggle and the wheel size.
    ///
    /// It does not connect by itself: choosing what to connect to is the
    /// user's call, made here.
    /// </summary>
    public sealed class DevicesPanel : VisualElement
    {
        private readonly TrainerHub hub;
        private readonly VisualElement card;

        /// <summary>
        /// Saves a wheel size and returns the stored circumference in mm. When
        /// unset, the size is applied locally.
        /// </summary>
        public static Func<string, int?, System.Threading.Tasks.Task<float>> SaveWheel;
        private bool customOpen;
        private string wheelNote;
        // The custom size as typed, kept until it is saved so a rebuild does not lose it.
        private int? typedMm;

        public DevicesPanel(TrainerHub hub)
        {
            this.hub = hub;
            this.AddToClassList("screen");
            this.AddToClassList("center");
            this.AddToClassList("devices-scrim");

            card = Ui.Box("panel", "devicescard");
            Add(card);

            // Stop listening to the hub once the panel leaves the tree.
            hub.Changed += Render;
            // Render captures this panel, so without the unsubscribe the hub would keep rebuilding
            // a card that is no longer shown.
            RegisterCallback<DetachFromPanelEvent>(_ => hub.Changed -= Render);
            Render();
        }

        private void Render()
        {
            // Every change rebuilds the whole card from hub state, so no element reference
            // survives a Render; local state lives in customOpen, wheelNote and typedMm.
            card.Clear();
            var head = Ui.Box("devices-hd");
            var text = Ui.Box();
            text.Add(Ui.Text("DEVICES", "eyebrow-left"));
            text.Add(Ui.Text("Trainer & heart rate", "h2"));
            head.Add(text);
            var x = Ui.Action("", () => RemoveFromHierarchy(), "icbtn");
            x.Add(Ui.Icon("x"));
            head.Add(x);
            card.Add(head);

            card.Add(Row("bike", "Smart trainer",
                hub.HasRealTrainer
                    ? hub.Current.Name + (hub.TrainerStale ? " · reconnecting…" : "")
                    : "not connected",
                hub.HasRealTrainer, hub.ScanTrainers, hub.DisconnectTrainer));
            if (hub.TrainerChoices != null)
            {
                foreach (var device in hub.TrainerChoices)
                {
                    // Copied per pass so each click handler connects the device it was built for.
                    var pick = device;
                    card.Add(Choice(device.Name, () => hub.ConnectTrainer(pick)));
                }
            }

            card.Add(Row("heartbeat", "Heart rate",
                hub.Strap != null
                    ? hub.Strap.Name + (hub.HeartRate > 0 ? $" · {hub.HeartRate:0} bpm" : "")
                    : "not connected",
                hub.Strap != null,
                hub.ScanStraps, hub.DisconnectStrap));
            if (hub.StrapChoices != null)
            {
                foreach (var device in hub.StrapChoices)
                {
                    var pick = device;
                    card.Add(Choice(device.Name, () => hub.ConnectStrap(pick)));
                }
            }

            card.Add(AutoRow());
            card.Add(WheelRow());

            // Without Bluetooth, say so instead of offering buttons that will
            // only fail.
            if (!hub.BluetoothAvailable)
                card.Add(Ui.Text("Bluetooth isn't available here.", "note"));
            if (hub.Status != null)
                card.Add(Ui.Text(hub.Status, "note"));

            // Runs after all rows exist. Connect, disconnect and device-choice buttons are
            // disabled while the hub is busy or Bluetooth is missing. The close button and
            // anything in the auto-connect or wheel rows are left alone.
            foreach (var b in card.Query<Button>().ToList())
                if (!b.ClassListContains("icbtn") && b.GetFirstAncestorOfType<VisualElement>() != null
                    && !InWrappedRow(b))
                    b.SetEnabled(!hub.Busy && hub.BluetoothAvailable);
        }

        /// <summary>
        /// How big the wheel is, for the sensors that measure turns rather than
        /// watts: the speed is worked out from it, so it has to be right.
        /// The dropdown starts where the wheel is.
        /// </summary>
        private VisualElement WheelRow()
        {
            var wrap = Ui.Box("devrow", "devrow-wrap");
            wrap.Add(Ui.Icon("circle-dashed", "devrow-icon"));

            var copy = Ui.Box("devrow-copy");
            var title = Ui.Text("Wheel size", "devrow-title");
            title.tooltip = "For sensors with no power meter: the speed comes from the wheel's turns.";
            copy.Add(title);
            copy.Add(Ui.Text(wheelNote ?? $"{hub.WheelCircumferenceMm:0} mm", "devrow-state"));
            wrap.Add(copy);

            // While the custom entry is open the dropdown stays on "custom", even if the stored
            // size matches a listed wheel.
            var current = customOpen ? WheelSizes.Custom : WheelSizes.KeyFor(hub.WheelCircumferenceMm);
            var select = new DropdownField(WheelSizes.Choices(), WheelSizes.Label(current));
            select.AddToClassList("devselect");
            select.RegisterValueChangedCallback(e =>
            {
                var key = WheelSizes.KeyOfLabel(e.newValue);
                // Choosing "custom" saves nothing; it only opens the mm field for the next Render.
                if (key == WheelSizes.Custom) { customOpen = true; Render(); return; }
                customOpen = false;
                Save(key, null);
            });
            wrap.Add(select);

            if (current == WheelSizes.Custom)
            {
                // Sizes not in the list are entered as a circumference in mm.
                var row = Ui.Box("wheel-custom");
                var mm = new IntegerField { value = typedMm ?? (int)hub.WheelCircumferenceMm };
                mm.AddToClassList("wheel-mm");
                mm.RegisterValueChangedCallback(e => typedMm = e.newValue);
                row.Add(mm);
                row.Add(Ui.Text("mm", "devrow-state"));
                row.Add(Ui.Action("Save", () =>
                {
                    // Checking the range here keeps a typo from making the
                    // button do nothing.
                    if (mm.value < WheelSizes.MinMm || mm.value > WheelSizes.MaxMm)
                    { wheelNote = "That doesn't look like a wheel size in mm"; Render(); return; }
                    Save(null, mm.value);
                }, "primary", "btn-sm"));
                wrap.Add(row);
            }
            return wrap;
        }

        /// <summary>
        /// async void: only ApiException is caught, so any other failure from SaveWheel is left
        /// unhandled here. The "Saving…" note is rendered before the await so it shows while the
        /// save runs.
        /// </summary>
        private async void Save(string key, int? mm)
        {
            wheelNote = "Saving…";
            Render();
            try
            {
                // With no SaveWheel the size is applied locally. A custom mm is used as given. A
                // listed key is looked up in WheelSizes.All; a key not in that list gives index
                // -1, which throws.
                var stored = SaveWheel != null
                    ? await SaveWheel(key, mm)
                    : key == null ? mm ?? hub.WheelCircumferenceMm
                                  : WheelSizes.All[Array.FindIndex(WheelSizes.All, w => w.key == key)].mm;
                hub.WheelCircumferenceMm = stored;
                wheelNote = null;
                customOpen = false;
                typedMm = null;
                Render();
            }
            catch (Api.ApiException e)
            {
                // A failed save keeps the old circumference and shows the error in place of the mm
                // value.
                wheelNote = e.Message;
                Render();
            }
        }

        private static VisualElement Row(string icon, string title, string state,
                                         bool on, Action connect, Action disconnect)
        {
            var row = Ui.Box("devrow");
            if (on) row.AddToClassList("on");
            row.Add(Ui.Icon(icon, "devrow-icon"));

            var copy = Ui.Box("devrow-copy");
            copy.Add(Ui.Text(title, "devrow-title"));
            copy.Add(Ui.Text(state, "devrow-state"));
            row.Add(copy);

            row.Add(on ? Ui.Action("Disconnect", disconnect, "btn-sm")
                       : Ui.Action("Connect", connect, "primary", "btn-sm"));
            return row;
        }

        private VisualElement AutoRow()
        {
            var wrap = Ui.Box("devrow", "devrow-wrap");
            wrap.Add(Ui.Icon("plug", "devrow-icon"));
            var copy = Ui.Box("devrow-copy");
            var title = Ui.Text("Connect automatically", "devrow-title");
            title.tooltip = "Reconnects your last trainer and heart-rate strap when you open Indoor. " +
                            "They need to be awake and in range.";
            copy.Add(title);
            // Empty or missing remembered names are dropped, so one device shows without a stray
            // separator.
            var names = string.Join(" · ", new[] { TrainerHub.Remembered("trainer")?.Name,
                                                   TrainerHub.Remembered("strap")?.Name }
                .Where(n => !string.IsNullOrEmpty(n)));
            copy.Add(Ui.Text(names.Length > 0 ? names : "no devices yet", "devrow-state"));
            wrap.Add(copy);

            var on = hub.AutoConnectOn;
            // The handler flips the value read at Render time; hub.Changed is then expected to
            // trigger a rebuild.
            wrap.Add(Ui.Action(on ? "On" : "Off", () => hub.AutoConnectOn = !on, on ? "primary" : "btn-sm", "btn-sm"));
            return wrap;
        }

        /// <summary>
        /// True when the element sits inside a wrapped row (the auto-connect or
        /// wheel-size row), whose buttons don't need Bluetooth.
        /// </summary>
        private static bool InWrappedRow(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.ClassListContains("devrow-wrap")) return true;
            return false;
        }

        private static Button Choice(string name, Action pick)
            => Ui.Action("bluetooth", name, pick, "devchoice");
    }
}
