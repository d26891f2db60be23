using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

/// The rooftop table: four seats, the props around them, the lights and the backdrop, seen from one seat.
public partial class Roof : Node3D
{
    /// <summary>
    /// These tuning values are static, and the exported properties below read and write them
    /// directly, so a change made through any one Roof changes every Roof and survives the scene
    /// being reloaded.
    /// </summary>
    private static float Seat = 0.24f;
    private static readonly Color KeyLight = new("ffdba8");
    private static readonly Color FillLight = new("6b57a0");
    private static readonly Color Wood = new("6a4330");
    private static readonly Color Floor = new("3b2e2b");
    private static readonly Color Skin = new("a87b5a");

    private Camera3D _eye, _sky;
    private const float Side = 1.30f;
    private const float High = 0.74f;
    private const float Stool = 0.46f;
    private const float Roofed = 5.20f;
    private const uint Front = 1u;
    private const uint Backdrop = 2u;
    private static float TeaCorner = 0.47f;

    /// --above looks straight down: the diamond of the four hands is a diamond because every place lays to the same two axes.
    private static float TrickSpread = 0.115f;

    /// The gap between neighbouring cards in a taken pile, laid along the table edge.
    private static float LaidPitch = 0.055f;

    /// How far in from the seat's table edge the pile lies.
    private static float LaidInset = 0.36f;

    private static Vector3 FanAt = new(0, 0.04f, 0.02f);
    private static float FanTilt = -28f;
    private static float FanToward = 40f;
    private static int FanCards = 5;
    private static float EyeUp = 1.21f;
    private static float EyeBack = 0.7f;
    private static float EyeFov = 50f;
    private static float LookUp = 0f;
    private static float LookForward = 0.3f;
    private static float BackUp = 1.62f;
    private static float BackPitch = -5f;
    private static float BackFov = 46f;

    /// <summary>
    /// Each exported property is only a window onto a static field above; the property holds no
    /// value of its own.
    /// </summary>
    [ExportGroup("Table")]
    [Export] public float SeatBack { get => Seat; set => Seat = value; }
    [Export] public float TeaCornerIn { get => TeaCorner; set => TeaCorner = value; }
    [Export] public float TrickSpreadOut { get => TrickSpread; set => TrickSpread = value; }
    [Export] public float LaidCardPitch { get => LaidPitch; set => LaidPitch = value; }
    [Export] public float LaidRowInset { get => LaidInset; set => LaidInset = value; }

    [ExportGroup("Cards")]
    [Export] public float CardScale { get => Pack.Scale; set => Pack.Scale = value; }
    [Export] public Vector3 FanInHand { get => FanAt; set => FanAt = value; }
    [Export] public float FanTiltBack { get => FanTilt; set => FanTilt = value; }
    [Export] public float FanTurnToMe { get => FanToward; set => FanToward = value; }
    [Export] public int FanCount { get => FanCards; set => FanCards = value; }

    [ExportGroup("Camera")]
    [Export] public float EyeAboveTable { get => EyeUp; set => EyeUp = value; }
    [Export] public float EyeBehindSeat { get => EyeBack; set => EyeBack = value; }
    [Export] public float EyeLens { get => EyeFov; set => EyeFov = value; }
    [Export] public float LookAboveTable { get => LookUp; set => LookUp = value; }
    [Export] public float LookForwardOfCentre { get => LookForward; set => LookForward = value; }
    [Export] public float BackdropEyeHeight { get => BackUp; set => BackUp = value; }
    [Export] public float BackdropPitch { get => BackPitch; set => BackPitch = value; }
    [Export] public float BackdropLens { get => BackFov; set => BackFov = value; }

    public override void _Ready()
    {
        // The flags are read once here; Look() reads them again on its own.
        var claims = Launch.Said;
        _free = Array.IndexOf(claims, "--free") >= 0;
        /// The roof is its own theme. Borrow one if it was never borrowed (it always is, but a scene should not rely on that).
        if (CardArt.Face(new Card(Suit.Spades, Rank.Ace)) is null) CardArt.Borrow("classic");
        // Set() builds the table and its props before any seat, so the seats and the camera are
        // placed around a table that already exists.
        Set();
        /// Four seats. The camera sits in one and is never drawn, unless the free camera walks away from it.
        for (var place = 0; place < 4; place++)
            if (place != 2 || _free) Sit(place);

        Look();
        // The mouse is captured only for the free camera; the other views leave it alone.
        if (_free) Input.MouseMode = Input.MouseModeEnum.Captured;
        Shot.Take(this, claims);
    }

    /// --free: a first person camera, for checking that nothing is swallowed from where a player is actually standing.
    private bool _free;

    /// The pitch and yaw are the camera's own rotation, kept in degrees so the mouse reads the way it feels.
    public override void _UnhandledInput(InputEvent what)
    {
        if (!_free) return;
        if (what is InputEventMouseMotion look && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            // The look turns 0.12 degrees per pixel of mouse motion. Yaw stays within ±10 degrees
            // and pitch within −46 to 16, so the free look cannot swing away from the table.
            _yaw = Mathf.Clamp(_yaw - look.Relative.X * 0.12f, -10, 10);
            _pitch = Mathf.Clamp(_pitch - look.Relative.Y * 0.12f, -46, 16);
            _eye.RotationDegrees = new Vector3(_pitch, _yaw, 0);
        }
        if (what is InputEventKey key && key.Pressed)
        {
            /// The mouse out, so something else can be clicked; back in for the look around.
            if (key.Keycode == Key.Escape)
                Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Captured
                    ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
            if (key.Keycode == Key.Q) GetTree().Quit();
        }
    }

    private float _yaw, _pitch;

    /// <summary>
    /// Seats a body at one place. Place 0 uses turn 0, so it sits at (0, 0, 0.89) when Seat is
    /// 0.24, that is 0.65 + 0.24 out from the centre.
    /// </summary>
    private void Sit(int place)
    {
        /// A sitting pose for every seat.
        var pose = new[] { "sit-idle", "sit-idle", "sit-idle", "sit-idle" };

        var needs = Turn(place);
        // The 0.65 is the distance from the table centre to a seat before Seat pushes it back.
        // Round and Look repeat the same sum, so they have to change together.
        var outward = 0.65f + Seat;
        var on = new Vector3(Mathf.Sin(needs) * outward, 0, Mathf.Cos(needs) * outward);

        // If there is no stool model, a plain box stands in for it, lifted by half its height so
        // it rests on the floor.
        if (!Prop("stool", new Vector3(0.40f, Stool, 0.40f), on, Wood, Mathf.RadToDeg(needs)))
            Add(Slab(new Vector3(0.40f, Stool, 0.40f), Floor), on + new Vector3(0, Stool / 2, 0));

        var themed = $"res://assets/skins/rooftop/models/{pose[place]}.glb";
        var fallback = "res://assets/skins/rooftop/models/one.glb";
        var worn = ResourceLoader.Exists(themed, "");
        var path = worn ? themed : fallback;
        if (!ResourceLoader.Exists(path, ""))
        {
            GD.Print("no body at " + path);
            return;
        }
        var body = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        // The fallback body is sunk 0.34 so it meets the stool. Only the themed pose is already
        // modelled sitting at the right height.
        body.Position = on + (worn ? Vector3.Zero : new Vector3(0, -0.34f, 0));
        // The extra 180 degrees turns the body to face the table centre rather than away from it.
        body.RotationDegrees = new Vector3(0, Mathf.RadToDeg(needs) + 180, 0);
        AddChild(body);

        Wear(body, place);

        // Only the themed body is animated. The fallback body still gets its fan if it has a left
        // hand bone.
        if (worn) Play(body);
        // Places 1 and 3 sit side-on to the camera, so their fans are turned 40 degrees in
        // opposite directions to face it. The places facing the camera head-on keep their fans
        // straight.
        Fan(body, FanCards, place == 1 ? -FanToward : place == 3 ? FanToward : 0);
    }

    /// One jumper and hair colour per place.
    private static void Wear(Node body, int place)
    {
        // Both colour arrays are indexed by place, so they need an entry for every place from 0 to
        // 3.
        string[] colour = { "4e6b7c", "7a4b52", "3f5744", "6b5a3a" };
        string[] hair = { "2b2028", "3a2a22", "1f1a20", "4a3428" };
        var wardrobe = new Dictionary<string, Color>
        {
            ["skin"] = Skin, ["face"] = Skin,
            ["jumper"] = new Color(colour[place]), ["hair"] = new Color(hair[place]), ["trousers"] = new Color("35323f"),
        };
        // Dress matches these keys against the material names inside the model file. A name that
        // does not appear there is simply not used.
        Dress(body, Skin, wardrobe, 0.45f);
    }

    /// Loop the body's first clip and start it at a random point, so the players do not move in step.
    private static void Play(Node body)
    {
        var clip = Players(body).FirstOrDefault();
        if (clip is null) { GD.Print("no clip in that body"); return; }
        // The RESET track is skipped because it holds a single rest pose rather than a motion.
        var name = clip.GetAnimationList().FirstOrDefault(n => n != "RESET");
        if (name is null) return;
        var animation = clip.GetAnimation(name);
        if (animation is not null) animation.LoopMode = Animation.LoopModeEnum.Linear;
        clip.Play(name);
        // When the clip has no Animation object, the random start is taken over 0 to 1 second.
        clip.Seek((float)GD.RandRange(0, animation?.Length ?? 1), true);
    }

    /// <summary>
    /// A depth-first search of the whole subtree, including the node it starts from.
    /// </summary>
    private static IEnumerable<AnimationPlayer> Players(Node node)
    {
        if (node is AnimationPlayer found) yield return found;
        foreach (var child in node.GetChildren())
            foreach (var player in Players(child))
                yield return player;
    }

    private void Set()
    {
        // The hand-built table is a 0.06 top at height High with four legs on the axes, 0.55 from
        // the centre. It is used only when no table model exists.
        if (!Prop("table", new(Side, High, Side), Vector3.Zero, Wood))
        {
            Add(Slab(new(Side, 0.06f, Side), Wood), new(0, High - 0.03f, 0));
            for (var leg = 0; leg < 4; leg++)
            {
                var angle = leg * Mathf.Pi / 2;
                Add(Slab(new(0.07f, High, 0.07f), Wood),
                    new(Mathf.Cos(angle) * 0.55f, High / 2, Mathf.Sin(angle) * 0.55f));
            }
        }

        var floor = Slab(new(10.4f, 0.04f, 10.4f), Floor);
        Add(floor, new(0, -0.02f, 0));
        Dress(floor, Floor);
        // The floor goes onto the backdrop layer, so the front cameras do not draw it in the
        // ground view.
        Behind(floor);

        /// The balustrade at the back (along x) and both sides (turned).
        var rail = new Vector3(3.30f, 0.55f, 0.20f);
        var stone = new Color("6a5468");
        // Five rail sections, 3 apart from −6 to 6, run along each of three sides: the far side at
        // z = 5.2 and both flanks at x = ±5.2. The camera's own side is left open.
        for (var i = -2; i <= 2; i++)
        {
            Prop("parapet", rail, new(i * 3, 0, Roofed), stone, behind: true);
            Prop("parapet", rail, new(-Roofed, 0, i * 3), stone, 90, behind: true);
            Prop("parapet", rail, new(Roofed, 0, i * 3), stone, 90, behind: true);
        }

        /// Potted plants between the balustrade and the table.
        var bush = new Vector3(0.56f, 1.10f, 0.56f);
        var leaves = new Color("5f7a45");
        foreach (var at in new[] { new Vector3(-2.4f, 0, 4.7f), new Vector3(2.4f, 0, 4.7f),
                                   new Vector3(-4.7f, 0, 1.4f), new Vector3(4.7f, 0, 1.4f),
                                   new Vector3(-4.7f, 0, -1.6f), new Vector3(4.7f, 0, -1.6f) })
            Prop("plant", bush, at, leaves, at.X * 31, behind: true);

        Tea();
        Wire();
        City();
        Moon();
        Runner();
        Trick();
        /// Taken piles in front of three of the seats.
        Laid(0, 11);
        Laid(1, 6);
        Laid(3, 6);
    }

    /// A fan of card backs held in the body's left hand, following the hand bone as it moves.
    private static void Fan(Node3D body, int held, float toward)
    {
        var bones = Bones(body);
        var hand = bones?.FindBone("mixamorig_LeftHand") ?? -1;
        if (bones is null || hand < 0) return;
        var grip = new Held { Body = body, Bones = bones, Bone = hand, Turn = new Vector3(FanTilt, 180 + toward, 0), Shift = FanAt };
        body.AddChild(grip);
        for (var i = 0; i < held; i++)
        {
            var card = Pack.Back(body);
            // Fan angles are spread around the middle card. With 5 cards they run −16, −8, 0, 8
            // and 16 degrees.
            var spread = (i - (held - 1) / 2f) * 8f;
            // Each card sits 0.004 further along z than the last, so overlapping backs do not
            // flicker against each other.
            card.Position = new Vector3(0, 0.04f, 0.004f * i).Rotated(Vector3.Forward, Mathf.DegToRad(spread));
            card.RotationDegrees = new Vector3(-16, 0, spread);
            grip.AddChild(card);
        }
    }

    /// The first skeleton a mesh of this body is bound to.
    private static Skeleton3D Bones(Node node)
    {
        foreach (var mesh in Meshes(node))
        {
            if (mesh.Skeleton.IsEmpty) continue;
            var skeleton = mesh.GetNodeOrNull<Skeleton3D>(mesh.Skeleton);
            if (skeleton is not null) return skeleton;
        }
        return null;
    }

    /// A trick in the middle of the table, one card from each place, laid as a diamond.
    private void Trick()
    {
        var gone = new[] { (new Card(Suit.Spades, Rank.Ten), new Vector3(0, 0, TrickSpread)),
                           (new Card(Suit.Hearts, Rank.Ace), new Vector3(TrickSpread, 0, 0)),
                           (new Card(Suit.Diamonds, Rank.King), new Vector3(0, 0, -TrickSpread)),
                           (new Card(Suit.Clubs, Rank.Queen), new Vector3(-TrickSpread, 0, 0)) };
        // The card index doubles as the stacking level, so later cards lie slightly higher. The
        // yaws run 5, −2, −9 and −16 degrees, so the trick looks loosely thrown.
        for (var i = 0; i < gone.Length; i++) Flat(Pack.Face(this, gone[i].Item1), gone[i].Item2, 5f - i * 7, i);
    }

    /// Cards lying flat, face down, in a row in front of a seat: the pile of tricks that place has taken.
    private void Laid(int place, int count)
    {
        var needs = Turn(place);
        for (var i = 0; i < count; i++)
        {
            var mine = new Vector3((i - (count - 1) / 2f) * LaidPitch, 0, -LaidInset);
            // Round adds the seat's distance from the centre, and this line takes the Seat part
            // back off. The result is the offset turned to the seat's direction and measured from
            // the seat's table edge. At place 0 with LaidInset 0.36, card i lands at z = 0.29.
            var at = Round(needs, mine) - new Vector3(Mathf.Sin(needs), 0, Mathf.Cos(needs)) * Seat;
            Flat(Pack.Back(this), at, Mathf.RadToDeg(needs), i);
        }
    }

    /// One card, flat on the table, with a soft dark shadow quad under it.
    private void Flat(MeshInstance3D card, Vector3 at, float yaw, int stack)
    {
        // 0.742 sits just above the tabletop at High (0.74) and above the runner at 0.7415 and
        // 0.7425. Each extra stack level adds 0.0006 so that cards which overlap do not z-fight.
        var height = 0.742f + stack * 0.0006f;
        card.Position = new Vector3(at.X, height, at.Z);
        card.RotationDegrees = new Vector3(-90, yaw, 0);
        AddChild(card);
        var shade = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(Pack.Wide * 1.1f, Pack.Tall * 1.08f) },
            Position = new Vector3(0.004f, -0.005f, -0.0009f),
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0, 0, 0, 0.40f),
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        card.AddChild(shade);
    }

    /// A table runner across the middle of the table: a dark red strip with a lighter band laid over it.
    private void Runner()
    {
        var embroidery = new StandardMaterial3D { AlbedoColor = new Color("46161d"), Roughness = 1f };
        var card = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(1.34f, 0.50f) },
            Position = new Vector3(0, 0.7415f, -0.40f),
            RotationDegrees = new Vector3(-90, 0, 0), MaterialOverride = embroidery,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(card);
        // Dress removes the MaterialOverride set above only when the toon shader file exists.
        // Without it, the plain material stays.
        Dress(card, new Color("46161d"), null, 0.45f);

        var wool = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(1.20f, 0.36f) },
            Position = new Vector3(0, 0.7425f, -0.40f),
            RotationDegrees = new Vector3(-90, 0, 0),
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("5a1f27"), Roughness = 1f },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(wool);
        Dress(wool, new Color("5a1f27"), null, 0.45f);
    }

    /// A crescent moon in the sky: a disc with a second, offset disc taken out of it, on an unshaded quad facing the table.
    private void Moon()
    {
        // A transparent canvas of 128 pixels. The disc has a radius of 51.2 around the centre, and
        // the second disc, shifted right and up, cuts the crescent out of it.
        var image = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0));
        var centre = new Vector2(64, 64);
        var bite = centre + new Vector2(24.32f, -7.68f);
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                var pixel = new Vector2(x, y);
                if (pixel.DistanceTo(centre) < 51.2f && pixel.DistanceTo(bite) > 46.08f)
                    image.SetPixel(x, y, new Color("ffe9b8"));
            }
        var glow = new StandardMaterial3D
        {
            AlbedoTexture = ImageTexture.CreateFromImage(image),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        var moon = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(7, 7) },
            Position = new Vector3(-22, 22, 95),
            Layers = Backdrop,
            MaterialOverride = glow,
        };
        AddChild(moon);
        // Turned toward a point above the table, so the quad faces the backdrop camera.
        moon.LookAt(new Vector3(0, 2, 0));
    }

    /// <summary>
    /// Turns a seat-local offset by the seat's turn and adds the seat's position on the ring around
    /// the table. At turn 0, the local offset (0.1, 0, −0.36) becomes (0.1, 0, 0.89 − 0.36).
    /// </summary>
    private static Vector3 Round(float turn, Vector3 mine) =>
        new Vector3(Mathf.Sin(turn), 0, Mathf.Cos(turn)) * (0.65f + Seat)
        + new Vector3(mine.X * Mathf.Cos(turn) + mine.Z * Mathf.Sin(turn), mine.Y,
                      -mine.X * Mathf.Sin(turn) + mine.Z * Mathf.Cos(turn));

    private void Tea()
    {
        /// A glass of tea at each place's corner of the table.
        var glass = new Vector3(0.095f, 0.13f, 0.095f);
        for (var place = 0; place < 4; place++)
        {
            var needs = Turn(place);
            // Both x and z are TeaCorner, so each glass sits on the diagonal, and turning by the
            // seat puts one glass in each corner.
            var dialled = new Vector3(TeaCorner, 0, TeaCorner);
            var at = new Vector3(dialled.X * Mathf.Cos(needs) + dialled.Z * Mathf.Sin(needs),
                High, -dialled.X * Mathf.Sin(needs) + dialled.Z * Mathf.Cos(needs));
            // calm 0 leaves a textured glass model with its texture colour, not lightened toward
            // white.
            Prop("tea", glass, at, Colors.White, Mathf.RadToDeg(needs), calm: 0f);
        }
    }

    /// A string of seven warm bulbs hung across the roof, gently dipped and with real pools of light.
    private void Wire()
    {
        var glass = new Color("ffe6b4");
        var cable = new Color("1b1620");
        var far = Vector3.Zero;
        for (var row = 0; row < 7; row++)
        {
            var drop = row / 6f * 2f - 1f;            /// −1 → 1 along the row
            // The bulbs span x from −5.2 to 5.2. The height is 2.7 at the ends and dips to 2.25 in
            // the middle.
            var at = new Vector3(drop * Roofed, 2.7f - 0.45f * (1 - drop * drop), 3.0f);
            if (row > 0)
            {
                var lead = at - far;
                var span = Slab(new Vector3(lead.Length(), 0.018f, 0.018f), cable);
                span.Position = far + lead / 2;
                // Every bulb shares z = 3.0, so each cable span only needs turning about z to join
                // two bulbs.
                span.RotationDegrees = new Vector3(0, 0, Mathf.RadToDeg(Mathf.Atan2(lead.Y, lead.X)));
                span.Layers = Backdrop;
                AddChild(span);
            }
            far = at;
            /// The drawn glass: a small warm box where the bulb hangs when there is no bulb model.
            var glassy = new Vector3(0.11f, 0.20f, 0.11f);
            // The model is given a box hanging its own height below the wire point, because Prop
            // puts the box's bottom at the position it is given.
            if (!Prop("bulb", glassy, at - new Vector3(0, glassy.Y, 0), glass, lit: true, behind: true))
            {
                var bulb = Slab(new Vector3(0.11f, 0.11f, 0.11f), glass);
                bulb.Layers = Backdrop;
                Add(bulb, at - new Vector3(0, 0.09f, 0));
            }
            /// The pool of light it throws down onto the table.
            var pool = new OmniLight3D { Position = at - new Vector3(0, 0.12f, 0), LightColor = glass, LightEnergy = 0.75f, OmniRange = 4.6f, ShadowEnabled = false };
            AddChild(pool);
        }
    }

    /// Distant buildings past the railing, each with its own lit panes.
    private void City()
    {
        // The towers stand 36 below the roof, so only their upper parts show past the railing.
        var tower = new[] {   /// dx, dz, w, metres, degrees
            (-52f, 66f, 30f, 42f, 12f), ( -26f, 74f, 26f, 49f, -34f), (-4f, 62f, 24f, 38f, 61f),
            (20f, 72f, 28f, 46f, -19f), (46f, 64f, 26f, 40f, 44f), (72f, 76f, 30f, 51f, -7f),
            (-74f, 44f, 26f, 39f, 76f), (76f, 40f, 26f, 43f, -68f),
        };
        var lamps = Skyline();
        foreach (var (dx, dz, w, metres, degrees) in tower)
            Prop("city", new Vector3(w, metres, w * 0.8f), new Vector3(dx, -36, dz), Colors.White, degrees, coat: lamps, behind: true);
    }

    /// An unshaded facade material with the lit panes, projected in world space so every tower shares the same pane size.
    private static StandardMaterial3D Skyline() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = Colors.White, AlbedoTexture = Lamps(),
        Uv1Triplanar = true, Uv1WorldTriplanar = true, Uv1Scale = new Vector3(0.013f, 0.013f, 0.013f),
    };

    private static ImageTexture Lamps()
    {
        /// A dark facade in 8 pixel cells, about a third of them with a warm lit window.
        var target = Image.CreateEmpty(256, 256, false, Image.Format.Rgb8);
        target.Fill(new Color("241d3d"));
        // A fixed seed makes the windows the same on every run.
        var picker = new RandomNumberGenerator { Seed = 19 };
        var warm = new[] { new Color("ffc27a"), new Color("ffd9a0"), new Color("e8a35c") };
        // 32 by 32 cells of 8 pixels. About 34% of them get a lit window 4 pixels wide and 3 tall,
        // inset by one pixel from the cell's corner.
        for (var cell = 0; cell < 256; cell += 8)
            for (var step = 0; step < 256; step += 8)
            {
                if (picker.Randf() > 0.34f) continue;
                var lamp = warm[picker.RandiRange(0, warm.Length - 1)];
                for (var x = 1; x < 5; x++)
                    for (var y = 1; y < 4; y++)
                        target.SetPixel(step + x, cell + y, lamp);
            }
        return ImageTexture.CreateFromImage(target);
    }

    /// <summary>
    /// Place 0 faces from +z, 2 from −z, and 1 and 3 from the sides. Place 2 is the camera's seat.
    /// </summary>
    private static float Turn(int place) => place switch
    {
        1 => -Mathf.Pi / 2, 2 => Mathf.Pi, 3 => Mathf.Pi / 2, _ => 0,
    };

    private void Look()
    {
        var claims = Launch.Said;
        var above = Array.IndexOf(claims, "--above") >= 0;
        var close = Array.IndexOf(claims, "--close") >= 0;
        // Any debug view draws the backdrop layer straight into its own camera and hides the
        // canvas copy.
        var only = above || close || _free;

        /// The backdrop layer is rendered into its own viewport by its own camera and drawn behind the scene on a canvas layer.
        /// Only the ground view shows it.
        var back = new SubViewport { Size = (Vector2I)GetViewport().GetVisibleRect().Size, RenderTargetUpdateMode = SubViewport.UpdateMode.Always, HandleInputLocally = false };
        AddChild(back);
        back.World3D = GetViewport().FindWorld3D();
        var sky = new Camera3D { CullMask = Backdrop, Position = new Vector3(0, BackUp, -1.3f), RotationDegrees = new Vector3(BackPitch, 180, 0), Fov = BackFov };
        back.AddChild(sky);
        // This makes the sky camera current only inside the sub-viewport, so _eye can still become
        // the main camera below.
        sky.MakeCurrent();
        _sky = sky;
        // Layer −1 draws under the default canvas layer. The background setting at the end of Look
        // picks up layers up to −1.
        var wall = new CanvasLayer { Layer = -1, Visible = !only };
        AddChild(wall);
        var picture = new TextureRect { Texture = back.GetTexture(), StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize };
        picture.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        wall.AddChild(picture);

        var seat = new Vector3(0, High + EyeUp, -(0.65f + Seat + EyeBack));
        var across = new Vector3(0, 1.20f, -(0.65f + Seat - 0.16f));
        _eye = new Camera3D
        {
            CullMask = only ? Backdrop | Front : Front,
            Position = above ? new Vector3(0, 4.2f, 0) : close ? new Vector3(0, 1.36f, -0.30f) : _free ? across : seat,
            Fov = _free ? 62 : close ? 30 : EyeFov,
            Near = 0.05f,
        };
        AddChild(_eye);
        if (above) _eye.RotationDegrees = new Vector3(-90, 0, 0);
        else if (close) _eye.LookAt(new Vector3(0, 1.26f, 1.10f));
        else if (_free) _eye.RotationDegrees = new Vector3(-18, 0, 0);
        else _eye.LookAt(new Vector3(0, High + LookUp, LookForward));
        _eye.MakeCurrent();
        // The pitch and yaw are seeded from the camera's actual rotation, so the first mouse move
        // does not snap the view.
        _pitch = _eye.RotationDegrees.X;
        _yaw = _eye.RotationDegrees.Y;

        var key = new DirectionalLight3D
        {
            /// The warm key light, from above and to the side, casting shadows.
            LightColor = KeyLight, LightEnergy = 1.15f, ShadowEnabled = true,
            RotationDegrees = new Vector3(-54, 34, 0),
        };
        AddChild(key);
        /// The cool fill from the other side, without shadows.
        AddChild(new DirectionalLight3D { LightColor = FillLight, LightEnergy = 0.70f,
            RotationDegrees = new Vector3(-28, -146, 0) });
        /// A procedural sky gradient, with a faint ground ramp below the horizon.
        var backdrop = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Sky,
                Sky = new Godot.Sky
                {
                    SkyMaterial = new ProceduralSkyMaterial
                    {
                        SkyTopColor = new Color("241844"),
                        SkyHorizonColor = new Color("8a5570"),
                        SkyCurve = 0.05f,
                        GroundHorizonColor = new Color("865a7c"),
                        GroundBottomColor = new Color("4a3560"),
                        GroundCurve = 0.2f,
                        SunAngleMax = 0,        /// no sun disc
                        EnergyMultiplier = 0.9f,
                    },
                },
                AmbientLightSource = Godot.Environment.AmbientSource.Color,        /// a flat ambient colour rather than the sky
                AmbientLightColor = FillLight, AmbientLightEnergy = 0.34f,
            },
        };
        AddChild(backdrop);
        /// The backdrop camera gets the same sky and ambient.
        _sky.Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Sky, Sky = backdrop.Environment.Sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = FillLight, AmbientLightEnergy = 0.34f };
        /// The ground view takes its background from the canvas, where the backdrop is drawn.
        if (!only)
        {
            // Canvas background applies only in the ground view. The debug views keep the sky,
            // because their wall is hidden.
            backdrop.Environment.BackgroundMode = Godot.Environment.BGMode.Canvas;
            backdrop.Environment.BackgroundCanvasMaxLayer = -1;
        }
    }

    /// A themed prop at a named spot, scaled into a local box, feet on the ground. False when the slot is empty, so a caller can keep
    /// its hand-built version as the fallback every theme must still survive.
    private bool Prop(string name, Vector3 size, Vector3 at, Color tint, float turn = 0, bool lit = false, Material coat = null, float calm = 0.45f, bool behind = false)
    {
        var path = "res://assets/skins/rooftop/models/" + name + ".glb";
        // A missing model returns false, which tells the caller to build its own fallback.
        if (!ResourceLoader.Exists(path, "")) return false;
        var piece = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        AddChild(piece);
        var bounds = Bounds(piece);
        // A model that draws nothing stays in the scene unscaled and still counts as placed.
        if (bounds.Size.X <= 0) return true;
        piece.Scale = new Vector3(size.X / bounds.Size.X, size.Y / bounds.Size.Y, size.Z / bounds.Size.Z);
        piece.RotationDegrees = new Vector3(0, turn, 0);
        var centred = bounds.Position * piece.Scale;
        // The box is centred on at in x and z, with its bottom on at.y.
        piece.Position = at - new Vector3(centred.X + size.X / 2f, centred.Y, centred.Z + size.Z / 2f);
        if (coat is not null)
            foreach (var mesh in Meshes(piece)) mesh.MaterialOverride = coat;
        else if (lit)
            Burn(piece, tint);
        else
            Dress(piece, tint, null, calm);
        /// Backdrop props join the backdrop's layer.
        if (behind) Behind(piece);
        return true;
    }

    /// Moves everything that draws in this node onto the backdrop layer.
    private static void Behind(Node thing)
    {
        foreach (var whose in Meshes(thing)) whose.Layers = Backdrop;
    }

    /// The combined footprint of everything that draws in this GLB, relative to its origin, unscaled.
    private static Aabb Bounds(Node3D thing)
    {
        Aabb total = default;
        var first = true;
        foreach (var mesh in Meshes(thing))
        {
            var shape = mesh.Mesh.GetAabb();
            total = first ? shape : total.Merge(shape);
            first = false;
        }
        return total;
    }

    private static IEnumerable<MeshInstance3D> Meshes(Node node)
    {
        if (node is MeshInstance3D mesh && mesh.Mesh is not null) yield return mesh;
        foreach (var child in node.GetChildren())
            foreach (var found in Meshes(child))
                yield return found;
    }

    /// The rooftop's own toon shader over an imported model's surfaces, keeping the model's own texture where it has one.
    private static void Dress(Node thing, Color tint, Dictionary<string, Color> wardrobe = null, float calm = 0.45f)
    {
        // Without the shader file, the models keep their imported materials.
        if (!ResourceLoader.Exists("res://assets/skins/rooftop/toon.gdshader", "")) return;
        var shader = GD.Load<Shader>("res://assets/skins/rooftop/toon.gdshader");
        foreach (var mesh in Meshes(thing))
        {
            // The per-surface materials set below would lose to a MaterialOverride, so the
            // override is cleared first.
            mesh.MaterialOverride = null;
            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                var material = new ShaderMaterial { Shader = shader };
                material.SetShaderParameter("tint", tint);
                material.SetShaderParameter("shade", FillLight);
                /// The colour a named material takes on this body, by the name the file gave the material.
                var worn = mesh.Mesh.SurfaceGetMaterial(surface) as BaseMaterial3D;
                if (wardrobe is not null && worn is not null &&
                    wardrobe.TryGetValue(worn.ResourceName, out var cloth))
                    material.SetShaderParameter("tint", cloth);
                if (worn?.AlbedoTexture is not null)
                {
                    material.SetShaderParameter("worn", worn.AlbedoTexture);
                    material.SetShaderParameter("painted", true);
                    material.SetShaderParameter("calm", calm);
                    // The tint is lightened toward white in proportion to calm. calm 0.45 gives a
                    // lerp of 0.55, and calm 0 leaves the tint as it is.
                    material.SetShaderParameter("tint", tint.Lerp(Colors.White, 0.55f * calm / 0.45f));
                }
                mesh.SetSurfaceOverrideMaterial(surface, material);
            }
        }
    }

    /// Light the model its own colour: an unshaded, emissive copy of each surface, so the bulb reads as a glow from any angle.
    private static void Burn(Node thing, Color colour)
    {
        foreach (var mesh in Meshes(thing))
        {
            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                var bulb = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = colour, EmissionEnabled = true, Emission = colour, EmissionEnergyMultiplier = 1.6f,
                };
                /// Where the model has its own colour map, it shows and glows through.
                if (mesh.Mesh.SurfaceGetMaterial(surface) is BaseMaterial3D glass && glass.AlbedoTexture is not null)
                {
                    bulb.AlbedoTexture = glass.AlbedoTexture;
                    bulb.EmissionTexture = glass.AlbedoTexture;
                    // Multiply keeps the glow in the texture's pattern instead of flooding the
                    // surface with one colour.
                    bulb.EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply;
                }
                mesh.SetSurfaceOverrideMaterial(surface, bulb);
            }
        }
    }

    private static MeshInstance3D Slab(Vector3 size, Color colour) => new()
    {
        Mesh = new BoxMesh { Size = size },
        MaterialOverride = new StandardMaterial3D { AlbedoColor = colour, Roughness = 0.9f },
    };

    private void Add(Node3D what, Vector3 at)
    {
        what.Position = at;
        AddChild(what);
    }

    /// Keeps the held fan at the hand bone, turned with the body.
    private partial class Held : Node3D
    {
        public Node3D Body;
        public Skeleton3D Bones;
        public int Bone;
        public Vector3 Turn;
        public Vector3 Shift;

        public override void _Process(double delta)
        {
            var facing = Body.GlobalBasis * Basis.FromEuler(
                new Vector3(Mathf.DegToRad(Turn.X), Mathf.DegToRad(Turn.Y), Mathf.DegToRad(Turn.Z)), EulerOrder.Yxz);
            // The bone's pose is local to the skeleton, so the skeleton's world transform carries
            // it into world space.
            var hand = Bones.GlobalTransform * Bones.GetBoneGlobalPose(Bone).Origin;
            // The shift is turned with the body but not with the hand, so the fan's offset keeps
            // its direction as the hand moves.
            GlobalTransform = new Transform3D(facing, hand + Body.GlobalBasis * Shift);
        }
    }
}
