/*
 * Holds the Godot signals and the shared state fields that the MyPage control's partial files use.
 * This part declares data only and has no methods. The two computed properties pass values from
 * Session through to callers.
 */
using Godot;
using System.Collections.Generic; //Dictionary
using Backs;
using Table = Tables.Table;
using Tables;
using Back = Backs.Back;
using Thrones;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm
{
    public partial class MyPage : Control
    {
        /// <summary>
        /// Godot's C# source generator turns each [Signal] delegate whose name ends in EventHandler
        /// into a signal named without that suffix, so this one becomes "Closed" and is raised with
        /// EmitSignal.
        /// </summary>
        [Signal] public delegate void ClosedEventHandler();
        [Signal] public delegate void SignInEventHandler();
        [Signal] public delegate void SignedOutEventHandler();
        [Signal] public delegate void ErasingEventHandler();
        [Signal] public delegate void NameKeptEventHandler();
        /// <summary>
        /// This is the only signal declared here that carries a payload: a single bool handed to
        /// every connected handler.
        /// </summary>
        [Signal] public delegate void CupMailChangedEventHandler(bool on);
        [Signal] public delegate void VouchAskedEventHandler();
        [Signal] public delegate void TiesWantedEventHandler();
        [Signal] public delegate void ClockChangedEventHandler();
        [Signal] public delegate void MyCardsEventHandler();
        [Signal] public delegate void MyBadgesEventHandler();
        [Signal] public delegate void MyBacksEventHandler();
        [Signal] public delegate void MyTablesEventHandler();
        [Signal] public delegate void MyTableLookEventHandler();
        [Signal] public delegate void AskedTheHouseEventHandler();
        [Signal] public delegate void PurseEventHandler();
        [Signal] public delegate void SupportEventHandler();

        string _tab = "you";

        string _section = "me";
        bool _languagesDown;
        bool _tuneHeard;
        string _choosing;
        string _facesOf = "base";
        bool _editing;
        bool _busy;

        bool _addressShown;
        bool _licences;
        int _clocks = 0;

        bool _clockTyped;

        int _badge;
        bool _seal;
        bool _honoured;
        bool _badgesTab = true;
        bool _trouble;
        private int _typed;

        /// <summary>
        /// Both properties query Session on every access, so they reflect its current state rather
        /// than a value captured earlier; ChestsWait is true only when the count is above zero.
        /// </summary>
        public bool WantsTheHouse => Session.WantsTheHouse;
        public bool ChestsWait => Session.Chests > 0;

        private int _places;

        private Godot.Vector2 W { get; set; } = Godot.Vector2.Zero;
        private Godot.Vector2 H { get; set; } = Godot.Vector2.Zero;
        private float Extra { get; set; } = 0.55f;
        private float Safe { get; set; } = 0.45f;
        private float Small { get; set; } = 1.36f;
        private float Body { get; set; } = 1.52f;
        private float Shelf { get; set; } = 1.55f;
        private float Side { get; set; } = 1.36f;
        bool _field;
        int _shown;

        /// <summary>
        /// The list starts with three string keys.
        /// </summary>
        List<string> _freshOf = new() { "look", "backs", "tables" };

        /// <summary>
        /// The array stays null until it is assigned; each element is a list that pairs a string id
        /// with a value that may be null.
        /// </summary>
        List<(string Id, int? Value)>[] _sample;
        int _placingKind;
        bool _profiled;
    }
}
