// Stand-in for the game's own types that the plug-in reads: plain components and statics that hold the
// values the game would keep in them (positions, hazard and campfire state, UI references, settings).
// The host sets every value; none of the game's own logic runs here. Members the plug-in reaches by
// reflection keep the names it spells.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class GameHandler
{
    public static bool IsInGameplayScene { get; set; }
    public static bool IsOnIsland { get; set; }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static Character observedCharacter;

    public Vector3 Center { get; set; }
    public Vector3 Head { get; set; }
}

public static class CharacterStats
{
    public static float unitsToMeters;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public static bool InPauseMenu { get; set; }

    public Canvas hudCanvas;
    public TextMeshProUGUI interactNameText;
    public TextMeshProUGUI itemPromptMain;
    public bool windowBlockingInput;
}

public enum Segment
{
    Beach,
    TheKiln
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;

    public static Campfire CurrentCampfire { get; set; }
    public static Campfire PreviousCampfire { get; set; }

    public Segment currentSegment;
    public LavaRising lavaRising;

    public Segment GetCurrentSegment() => currentSegment;
}

public class Campfire : MonoBehaviour
{
    public bool Lit { get; set; }
    public bool CanBurnOut { get; set; } = true;

    public float burnsFor;
    public float beenBurningFor;
}

public class Fog : MonoBehaviour
{
    public float maxWaitTime;
    public float fogSpeed;
    public bool waiting;
    public float sinceStop;
    public int currentStop;
    public Transform[] stops;
}

public class OrbFogHandler : MonoBehaviour
{
    public static OrbFogHandler Instance;

    public bool isMoving;
    public bool hasArrived;
    public int currentID;
    public float maxWaitTime;
    public float currentWaitTime;
    public float speed;
    public FogSphere sphere;
    public FogSphereOrigin[] origins;

    public bool PlayersAreResting { get; set; }
}

public class FogSphere : MonoBehaviour
{
    public float currentSize;
    public Vector3 fogPoint;
    public float ENABLE;
}

public class FogSphereOrigin : MonoBehaviour
{
    public bool disableFog;
}

public enum RisingFieldType
{
    Lava,
    Gloom,
    VoidGhosts
}

public class LavaRising : MonoBehaviour
{
    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();

    public Rigidbody lava;
    public Transform topTransform;
    public bool started;
    public bool ended;
    public float secondsWaitedToStart;
    public float initialWaitTime;
    public float travelTime;
    public float timeTraveled;
    public RisingFieldType risingFieldType;
    public Segment requiredSegment;
    public bool waitForEvent;
    public bool readyToStart;

    public bool ReadyToStart() => readyToStart;
}

public class MovingLava : MonoBehaviour
{
    public float speed;
    public bool timeToMove;
}

public class Lava : MonoBehaviour
{
    public float height;
    public Bounds bounds;
}

public static class Ascents
{
    public static bool fogEnabled { get; set; } = true;
}

public class LocalizedText
{
    public enum Language
    {
        English,
        Russian,
        Ukrainian
    }

    public static Language CURRENT_LANGUAGE;
}

namespace Zorro.Core
{
    public static class RunSettings
    {
        public enum SETTINGTYPE
        {
            SleepyGloom
        }

        private static readonly Dictionary<SETTINGTYPE, int> Values = new Dictionary<SETTINGTYPE, int>();

        /// <summary>A setting the host never set reads 0; the flag is not used by this stand-in.</summary>
        public static int GetValue(SETTINGTYPE type, bool flag) => Values.TryGetValue(type, out int value) ? value : 0;

        public static void SetValue(SETTINGTYPE type, int value) => Values[type] = value;
    }
}

namespace Peak
{
    public class StatusFieldBounds : MonoBehaviour
    {
        public Vector3 size;
        public Bounds bounds;
    }

    public class GloomSafeZone : MonoBehaviour
    {
        public static List<GloomSafeZone> ALL_GLOOM_SAFE_ZONES = new List<GloomSafeZone>();

        public bool _isLit;
        public float statusProtectionRadius;
    }
}
