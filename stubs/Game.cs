// Stand-in for the detective game: its cases, objectives, city, evidence,
// citizens and controllers, with the members that the plug-in reaches. The
// methods that the plug-in patches are kept from being inlined.
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public static class Strings
{
    // Resolves one word of a text for the object it is about: a place's or a
    // citizen's name; any other word resolves to "".
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetContainedValue(string withinScope, string newValue, Il2CppSystem.Object inputObject)
    {
        if (newValue != "name" || inputObject == null) return "";
        var place = inputObject.TryCast<NewGameLocation>();
        if (place != null) return place.name;
        var human = inputObject.TryCast<Human>();
        return human != null ? human.GetCitizenName() : "";
    }
}

public class Case : Il2CppSystem.Object
{
    public enum CaseType { Murder, SideJob, Custom }

    // What stands pinned on the case board: the evidence and its keys.
    public class CaseElement
    {
        public Evidence evidence;
        public List<Evidence.DataKey> keys;
    }

    public string name;
    public CaseType caseType;
    public SideJob job;
    public List<Objective> currentActiveObjectives = new();
    public List<CaseElement> caseElements = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddObjective(Objective objective) => currentActiveObjectives.Add(objective);
}

public class CasePanelController : Il2CppSystem.Object
{
    public static CasePanelController Instance;
    public List<Case> activeCases = new();
    public Case activeCase;

    public void PinToCasePanel(Case caseObj, Evidence evidence, List<Evidence.DataKey> keys, bool autoPosition, Vector2 position, bool focus)
        => caseObj.caseElements.Add(new Case.CaseElement { evidence = evidence, keys = keys });

    public void PinToCasePanel(Case caseObj, Evidence evidence, Evidence.DataKey key, bool autoPosition, Vector2 position, bool focus)
        => PinToCasePanel(caseObj, evidence, new List<Evidence.DataKey> { key }, autoPosition, position, focus);
}

public class Objective : Il2CppSystem.Object
{
    public enum ObjectiveTriggerType { goToPlace, makeCall, answerPhone, callNumber, receiveCall }

    public class ObjectiveTrigger : Il2CppSystem.Object
    {
        public ObjectiveTriggerType triggerType;
        public NewGameLocation gameLocation;
        public NewRoom room;
        public NewDoor door;
        public NewNode node;
        public Interactable interactable;
        public int addressID;
        public int streetID;
        public Evidence evidence;
    }

    public class QueueElement : Il2CppSystem.Object
    {
        public List<ObjectiveTrigger> triggers = new();
    }

    public bool isComplete;
    public bool isCancelled;
    public QueueElement queueElement = new();
    public List<ObjectiveTrigger> appliedProgress = new();
    public ObjectiveTrigger objectiveAddOn;
}

// ---------------- the city ----------------

public class NewBuilding : Il2CppSystem.Object
{
    public string name;
}

public class NewGameLocation : Il2CppSystem.Object
{
    public string name;
    public Evidence evidenceEntry;
    public NewBuilding building;
    public List<Telephone> telephones = new();
    public NewStreet thisAsStreet => this as NewStreet;
    public NewAddress thisAsAddress => this as NewAddress;
}

public class NewAddress : NewGameLocation { }

public class NewStreet : NewGameLocation
{
    public int streetID;
}

public class NewRoom : Il2CppSystem.Object
{
    public NewGameLocation gameLocation;
    public string name;
}

public class NewDoor : Il2CppSystem.Object
{
    public NewWall wall;
}

public class NewWall : Il2CppSystem.Object
{
    public NewNode node;
}

public class NewNode : Il2CppSystem.Object
{
    public NewGameLocation gameLocation;
    public NewRoom room;
    public Vector3 nodeCoord;
}

public class Interactable : Il2CppSystem.Object
{
    public NewNode node;
    public NewNode spawnNode;
}

public class CityData : Il2CppSystem.Object
{
    public static CityData Instance;
    public Dictionary<int, NewAddress> addressDictionary = new();
    public List<NewStreet> streetDirectory = new();

    // The node grid is one unit wide.
    public Vector3 RealPosToNode(Vector3 pos) => new Vector3(System.MathF.Round(pos.x), System.MathF.Round(pos.y), System.MathF.Round(pos.z));
}

public class PathFinder : Il2CppSystem.Object
{
    public static PathFinder Instance;
    public Dictionary<Vector3, NewNode> nodeMap = new();
}

// ---------------- evidence ----------------

public class Evidence : Il2CppSystem.Object
{
    public enum DataKey { name, address, location, telephoneNumber }
    public enum Discovery { addressDiscovery, nameDiscovery, phoneDiscovery }

    public List<Discovery> discoveries = new();
    public Dictionary<DataKey, string> customNames = new();

    public void AddDiscovery(Discovery discovery) { if (!discoveries.Contains(discovery)) discoveries.Add(discovery); }

    public void AddOrSetCustomName(DataKey key, string value) => customNames[key] = value;

    // The element of the panel's active case that holds this evidence under
    // one of the keys.
    public Case.CaseElement GetPinned(List<DataKey> keys)
    {
        var c = CasePanelController.Instance?.activeCase;
        if (c == null) return null;
        foreach (var element in c.caseElements)
            if (element.evidence == this && element.keys.Exists(keys.Contains)) return element;
        return null;
    }
}

public class EvidenceTelephone : Evidence
{
    public Telephone telephone;
}

public class Telephone : Il2CppSystem.Object
{
    public int number;
    public Evidence telephoneEntry;
    public string numberString => $"{number / 10000:000}-{number % 10000:0000}";

    public void CreateEvidence() => telephoneEntry = new EvidenceTelephone { telephone = this };
}

// ---------------- people ----------------

public class SideJob : Il2CppSystem.Object
{
    public Human purp;
    public Dictionary<int, Interactable> activeJobItems = new();
}

public class Company : Il2CppSystem.Object
{
    public NewAddress address;
    public NewGameLocation placeOfBusiness;
}

public class Occupation : Il2CppSystem.Object
{
    public Company employer;
}

public class SpeechController : Il2CppSystem.Object { }

public class Human : Il2CppSystem.Object
{
    public class Sighting : Il2CppSystem.Object
    {
        public Vector3 node;
        public Vector3 dest;
        public float time;
        public bool mov, run, phone, poi, sound, exp;
    }

    public string name;
    public NewAddress home;
    public Occupation job;
    public Dictionary<Human, Sighting> lastSightings = new();

    public string GetCitizenName() => name;

    // Reveals this citizen's own sighting of the person, or none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RevealSighting(Human prospectCitizen, bool allowCalls, bool allowSounds, SpeechController speech, bool fromDialog)
    {
        Sighting sighting;
        lastSightings.TryGetValue(prospectCitizen, out sighting);
        RevealSighting(prospectCitizen, sighting, speech);
    }

    // The citizen names the place of the sighting.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RevealSighting(Human prospectCitizen, Sighting sighting, SpeechController speech)
    {
        NewNode node;
        if (sighting != null && PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(sighting.node), out node))
            Strings.GetContainedValue("sighting", "name", node.gameLocation);
    }
}

// ---------------- controllers ----------------

public class SessionData : Il2CppSystem.Object
{
    public static SessionData Instance;
    public float gameTime;
}

public class InteractionController : Il2CppSystem.Object
{
    public static InteractionController Instance;
    public bool dialogMode;
}

public class TelephoneController : Il2CppSystem.Object
{
    public enum CallState { Ringing, OnCallMessageAboutToPlay, OnCallMessagePlaying }

    public class PhoneCall : Il2CppSystem.Object
    {
        public CallState state;
    }
}

public class MurderController : Il2CppSystem.Object
{
    public static MurderController Instance;
    public TelephoneController.PhoneCall coverUpCall;
    public Case currentActiveCase;
}
