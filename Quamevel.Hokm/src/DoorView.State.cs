/*
 * Holds the per-instance state of the DoorView control, which the class's other partial
 * declarations share; this part declares fields only and runs no logic beyond their initializers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Quamevel.Hokm.Transport;
using Quamevel.HaftKhabis.Core;
using Quamevel.Pasur.Core;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm
{
    public partial class DoorView : Control
    {
        private readonly System.Collections.Generic.List<Drawn> _chairs = new System.Collections.Generic.List<Drawn>();
        /// <summary>
        /// This field and the other int fields that start at -1 begin at a value that no
        /// non-negative count or index can equal.
        /// </summary>
        private int _guideToldAt = -1;
        private int _queuesSeen = -1;
        private int _khabisPlayers = 4;
        private int _hereShown = -1;
        private int _foundShown = -1;
        private readonly System.Collections.Generic.List<string> _khabisJoinHeard = new System.Collections.Generic.List<string>();
        private int _khabisRoomHands = 3;
        private readonly System.Collections.Generic.List<string> _pasurJoinHeard = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> _shelemJoinHeard = new System.Collections.Generic.List<string>();
        private int _shelemRoomTo = 200;
        /// <summary>
        /// Copied from Session once, when the control is constructed, so a later change to
        /// Session.ShelemJokers does not reach this field.
        /// </summary>
        private bool _shelemRoomJokers = Session.ShelemJokers;
        private int _againSaid = -1;
        private double _codeLookIn = -1;
        private readonly System.Collections.Generic.HashSet<string> _rankBoardsAsked = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// ConcurrentDictionary allows reads and writes from several threads without outside
        /// locking, unlike the plain lists and sets in this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, Nearby> _found = new ConcurrentDictionary<string, Nearby>();
        private readonly List<Node> _list = new List<Node>();
        /// <summary>
        /// Created along with the control, so a token source exists from construction onward.
        /// </summary>
        private CancellationTokenSource _listening = new CancellationTokenSource();
        private string _typedDigits = string.Empty;
        private string _corner = string.Empty;
        private bool _lanAllowed = true;
        private float _grown = 1f;
        private int _seasonSeen = -1;
        private readonly ConcurrentDictionary<string, long> _heard = new ConcurrentDictionary<string, long>();
        private string _errandTyped = string.Empty;
    }
}
