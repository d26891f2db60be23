using System;
using Godot;

namespace Quamevel.Hokm
{
    /// <summary>The warning a chair shows when the deal it was given does not
    /// check out against its numbers. It says so once, logs it, and stays in
    /// the table's right margin.</summary>
    public partial class DoubtLine : Label
    {
        private readonly Func<string> _doubt;
        private string _said;

        /// <summary>
        /// The passed check is kept and asked again every frame until it gives a reason.
        /// </summary>
        public DoubtLine(Func<string> doubt)
        {
            // The --doubt-sample switch puts a sample doubt in place of the
            // real check, so the line can be seen without a deal that fails.
            _doubt = System.Array.Exists(Launch.Said,
                         a => a == "--doubt-sample") ? () =>
                "round 1, deal 2: this chair was given cards its numbers do not deal it"
                : doubt;
            Visible = false;
            MouseFilter = MouseFilterEnum.Ignore;
            HorizontalAlignment = HorizontalAlignment.Center;
            AutowrapMode = TextServer.AutowrapMode.WordSmart;
            VerticalAlignment = VerticalAlignment.Center;
            AddThemeColorOverride("font_color", new Color("ff9a8a"));
        }

        public override void _Process(double delta)
        {
            // A null from the check means the deal is fine so far, and a reason already said is
            // never said again.
            if (_said != null || _doubt() is not { } reason) return;
            _said = reason;
            GD.PrintErr($"a deal did not check out: {reason}");
            Text = Words.T("THIS DEAL DOES NOT CHECK OUT: {0}", reason);
            Visible = true;
            // Processing stops once the warning is up, so the check is no longer called.
            SetProcess(false);
        }

        public void Lay(Vector2 size)
        {
            // Every measure follows the screen's height: at 1000 high the font is 22 and the
            // corners are 12.
            var unit = size.Y;
            // A dark panel with the warning's own colour for its edge.
            var box = new StyleBoxFlat
            {
                BgColor = new Color(0.12f, 0.03f, 0.02f, 0.88f),
                BorderColor = new Color("ff9a8a"),
            };
            // The border is kept at least 1 wide so it does not vanish on short screens.
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(unit * 0.002f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(unit * 0.012f));
            box.SetContentMarginAll(unit * 0.014f);
            AddThemeStyleboxOverride("normal", box);
            AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(unit * 0.022f));
            // The panel sits in the right margin, from 77.5% to 98% of the width.
            Position = new Vector2(size.X * 0.775f, unit * 0.43f);
            Size = new Vector2(size.X * 0.205f, unit * 0.26f);
        }

    }
}
