/*
 * Builds the roster overlay from a pill button and a hidden list panel. Clicking the pill toggles
 * the panel, and Close hides it and reports whether it was open. Show always updates the rider
 * count on the pill but rebuilds rows only while the panel is open, so a newly opened panel stays
 * empty until the next Show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Welrelor.Indoor.Game.UI;

namespace Welrelor.Indoor.Game.Rooms {

// The in-game roster: a pill naming how many of you are here, which
// opens a panel listing each rider with the gap on the running order.
public sealed class RoomRoster : VisualElement {
    public struct Row { public string Name; public bool You; public bool Connected; public float? GapM; public float Watts; }

    /// <summary>
    /// Gives the signed gap on a looped course, wrapped into [-L/2, L/2). For example, progress
    /// 950, local 50 and length 1000 give a gap of 900, then (900+500)%1000 = 400, then
    /// (400+1000)%1000 = 400, then 400-500 = -100, which is 100 m behind. The second modulo
    /// corrects the negative remainders that C# produces. A length of zero or less returns the raw
    /// difference.
    /// </summary>
    static public float CircularGap(float progress, float localProgress, float courseLength) {
        float gap = progress - localProgress;
        return courseLength > 0 ? ((gap + courseLength / 2) % courseLength + courseLength) % courseLength - courseLength / 2 : gap;
    }

    static public string GapText(Row r) {
        if (!r.You) {
            if (r.GapM == null) return "Joining...";
            // A null gap means no progress yet. Gaps under 10 m either way read as together.
            // Otherwise the magnitude is rounded and the sign picks the word, so 12.6 shows as 13
            // m ahead.
            return Math.Abs(r.GapM.Value) < 10 ? "With you" : $"{Mathf.Abs(Mathf.Round(r.GapM.Value)):0} m {(r.GapM.Value > 0 ? "ahead" : "behind")}";
        }
        return "You";
    }

    public bool Close() {
        if (!open) return false;
        open = false;
        list.style.display = DisplayStyle.None;
        return true;
    }

    public RoomRoster() {
        AddToClassList("room-roster");
        pickingMode = PickingMode.Ignore;
        list = Ui.Box("panel", "room-roster-list");
        list.style.display = DisplayStyle.None;
        Add(list);
        pill = Ui.Action("", () => {
            open = !open;
            list.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }, "room-roster-pill");
        Add(pill);
    }

    public void Show(IReadOnlyList<Row> rows) {
        pill.text = rows.Count == 1 ? "1 rider" : $"{rows.Count} riders";
        if (!open) return;
        list.Clear();
        foreach (var r in rows) {
            var row = Ui.Box("room-roster-row");
            var name = Ui.Text(r.Name, r.You ? "roster-me" : "roster-row");
            if (!r.You && !r.Connected) name.AddToClassList("room-roster-away");
            row.Add(name);
            row.Add(Ui.Text(GapText(r), "room-roster-gap"));
            row.Add(Ui.Text($"{r.Watts:0} W", "room-roster-watts"));
            list.Add(row);
        }
    }

    readonly Button pill;
    readonly VisualElement list;
    bool open;
}

}
