/*
 * Static factory helpers that build UI Toolkit elements and tag them with style classes, so the
 * look lives in the style sheets. Larger pieces are composed from the smaller ones: Check builds
 * its row from Box, Icon and Text, and the icon overload of Action builds on the text overload.
 * Icon looks glyphs up in TablerIcons.Glyphs. Interactive helpers take a callback and invoke it
 * from the element's own event, so callers keep no reference to the element.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    public static class Ui
    {
        /// <summary>
        /// Adds each class in the order given; with no arguments the element has no classes.
        /// </summary>
        public static VisualElement Box(params string[] classes)
        {
            var v = new VisualElement();
            foreach (var c in classes) v.AddToClassList(c);
            return v;
        }

        public static Label Text(string text, string cls)
        {
            var l = new Label(text);
            l.AddToClassList(cls);
            return l;
        }

        // A tappable tick-box: the whole row is one hit target.
        public static VisualElement Check(string label, bool value, System.Action<bool> onChange)
        {
            // The "clickable" class is what UiCursor.Clickable looks for, so the hand cursor shows
            // over the whole row.
            var row = Box("check-row", "clickable");
            var box = Box("check-box");
            var tick = Icon("check", "check-tick");
            box.Add(tick);
            row.Add(Text(label, "check-label"));
            row.Add(box);
            // The state lives in the captured value parameter, so a caller changing its own copy
            // later does not change the row.
            void paint() => row.EnableInClassList("checked", value);
            // Flips the state, repaints, then reports the new value; onChange is called on every
            // click, so it must not be null.
            row.RegisterCallback<ClickEvent>(_ => { value = !value; paint(); onChange(value); });
            // Paints once up front so the starting state shows before any click.
            paint();
            return row;
        }

        // The colour of each zone, in index order.
        private static readonly Color32[] ZoneBar = {
            new Color32(0x7D, 0xE2, 0xDD, 0xFF), new Color32(0x22, 0xD3, 0xEE, 0xFF),
            new Color32(0x4F, 0x9B, 0xF0, 0xFF), new Color32(0x7B, 0x5C, 0xFF, 0xFF),
            new Color32(0xA2, 0x4D, 0xF0, 0xFF), new Color32(0xD3, 0xF6, 0x5B, 0xFF) };

        // The wordmark: the word with the INDOOR sash beside it, then a bar of the
        // zone colours under them.
        public static VisualElement Logo(float size, bool badge = true)
        {
            // Only the container ignores the pointer; its children keep their own picking mode.
            var logo = Box("logo"); logo.pickingMode = PickingMode.Ignore;

            var line = Box("logo-line");
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;

            var word = Text("welrelor", "logo-word");
            word.style.fontSize = size;
            line.Add(word);

            if (badge)
            {
                var sash = Text("INDOOR", "logo-badge");
                // Every sash measure scales with size: at 68 the height is 40, the top margin
                // about 19, the left margin about 17.7, the padding and font 21.76 and the radius
                // about 20, half the height, so the ends are fully round.
                sash.style.height = size * 0.588f; // badge 40 of a 68px word
                sash.style.marginTop = size * 0.279f;
                sash.style.marginLeft = size * 0.26f;
                sash.style.paddingLeft = sash.style.paddingRight = size * 0.32f;
                sash.style.fontSize = size * 0.32f;
                var round = size * 0.294f;
                sash.style.borderBottomLeftRadius = sash.style.borderBottomRightRadius =
                    sash.style.borderTopLeftRadius = sash.style.borderTopRightRadius = round;
                line.Add(sash);
            }

            logo.Add(line);

            var bar = Box("logo-bar");
            foreach (var c in ZoneBar)
            {
                var seg = Box("logo-seg");
                seg.style.backgroundColor = (Color)c;
                // The segment height never drops below 2.5: at size 10 it would be 1.2, so 2.5 is
                // used; at 68 it is 8.16.
                seg.style.height = Mathf.Max(size * 0.12f, 2.5f);
                bar.Add(seg);
            }
            logo.Add(bar);
            return logo;
        }

        // A Tabler icon: a glyph from the icon font.
        public static Label Icon(string name, params string[] classes)
        {
            // An unknown name gives an empty label that still carries its classes.
            var glyph = TablerIcons.Glyphs.TryGetValue(name, out var c) ? c.ToString() : "";
            var l = new Label(glyph);
            l.AddToClassList("ti");
            foreach (var cls in classes) l.AddToClassList(cls);
            // The glyph ignores the pointer so presses land on the button or row that holds it.
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        public static Button Action(string text, System.Action onClick, params string[] classes)
        {
            var b = new Button(onClick) { text = text };
            b.AddToClassList("button");
            foreach (var c in classes) b.AddToClassList(c);
            return b;
        }

        // An icon above a text label, both riding one Button so the whole thing
        // is a single hit target.
        public static Button Action(string icon, string text, System.Action onClick, params string[] classes)
        {
            // Empty text so only the child icon and label show; the extra classes go on the button
            // itself.
            var b = Action("", onClick, classes);
            b.AddToClassList("with-icon");
            b.Add(Icon(icon));
            // Ignoring the pointer keeps the button as the one target for the press.
            b.Add(new Label(text) { pickingMode = PickingMode.Ignore });
            return b;
        }

        public static TextField Field(string label, string value, bool password, System.Action<string> onChange)
        {
            var f = new TextField();
            // A null value becomes an empty field.
            f.value = value ?? "";
            f.isPasswordField = password;
            f.isDelayed = false;                 // report every keystroke immediately
            f.AddToClassList("field");
            f.textEdition.placeholder = label;   // the label shows as the placeholder
            f.RegisterValueChangedCallback(e => onChange(e.newValue));
            return f;
        }
    }
}
