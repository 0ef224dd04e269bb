// The start: plays the host's part through the stand-ins in stubs/. It loads
// the plug-in as the loader does, builds a small city, opens a side job and a
// murder case, plays the game around them and prints each case's board.
using System;
using UnityEngine;
using static Objective;

// The plug-in is loaded first, so it is in place before any objective is added or any frame runs.
new SoDPinObjectiveLeads.Plugin().Load();

// ---------------- the city ----------------
var city = CityData.Instance = new CityData();
// The stubs reach the city, the node map and the controllers through these static Instance fields,
// so each must be set before it is used.
var paths = PathFinder.Instance = new PathFinder();
SessionData.Instance = new SessionData { gameTime = 20f };
InteractionController.Instance = new InteractionController();

// Streets go into streetDirectory so that a trigger holding only a streetID can be matched to its
// street, as the tests expect.
var harbour = Place(new NewStreet { streetID = 1 }, "Harbour Street");
var mill = Place(new NewStreet { streetID = 2 }, "Mill Lane");
city.streetDirectory.Add(harbour);
city.streetDirectory.Add(mill);
// Each address is stored in addressDictionary under its id, which is what an addressID trigger is
// looked up by; the assignment expression returns the address itself.
var diner = Address(10, "Cobalt Diner");
var veraHome = Address(11, "Flat 4, Marlow House");
var adaHome = Address(12, "Flat 7, Marlow House");
var warehouse = Address(13, "Unknown Warehouse");
var hardware = Address(14, "Pell Hardware");
var office = Address(15, "Ostrow Office");
var pharmacy = Address(16, "Greaves Pharmacy");
diner.building = new NewBuilding { name = "Cobalt Block" };
// With three phones here, the makeCall objective below should pin the diner, the booth and only
// the first two of these, 555-0001 and 555-0002; 5550001 prints as 555-0001 because 5550001 /
// 10000 = 555 and 5550001 % 10000 = 1.
for (int i = 1; i <= 3; i++) diner.telephones.Add(new Telephone { number = 5550000 + i });
var booth = new Telephone { number = 5551234 };
harbour.telephones.Add(booth);
// CreateEvidence fills telephoneEntry, which the makeCall trigger below carries as its evidence.
booth.CreateEvidence();
var dispensary = new NewRoom { gameLocation = pharmacy, name = "Dispensary" };
Node(new Vector3(0, 0, 0), harbour, null);
Node(new Vector3(5, 0, 0), mill, null);
Node(new Vector3(10, 0, 1), pharmacy, dispensary);
var warehouseFloor = Node(new Vector3(20, 0, 0), warehouse, null);

// ---------------- the citizens ----------------
var vera = new Human { name = "Vera Lind", home = veraHome, job = new Occupation { employer = new Company { address = office } } };
var ada = new Human { name = "Ada Kray", home = adaHome, job = new Occupation { employer = new Company { address = diner } } };
var otto = new Human { name = "Otto Brandt" };
var killer = new Human { name = "Rex Moll" };
// Otto saw Ada at x = 5.2; RealPosToNode rounds that to (5, 0, 0), the Mill Lane node, so Mill
// Lane is the place Otto names.
otto.lastSightings[ada] = new Human.Sighting { node = new Vector3(5.2f, 0, 0), dest = new Vector3(10, 0, 1), time = 18.5f, mov = true };

// ---------------- the cases ----------------
var panel = CasePanelController.Instance = new CasePanelController();
// Vera is the side job's target, so her home (address 11) counts as an answer and the tests expect
// it to be withheld from the board.
var ring = new Case { name = "The Lost Ring", caseType = Case.CaseType.SideJob, job = new SideJob { purp = vera } };
var murder = new Case { name = "The Marlow Murder", caseType = Case.CaseType.Murder };
panel.activeCases.Add(ring);
panel.activeCases.Add(murder);
// The sighting's place is expected on the panel's active case, so the murder case is made active.
panel.activeCase = murder;
// The clean-up call's place is pinned on currentActiveCase; coverUpCall must exist because its
// state is set further down.
MurderController.Instance = new MurderController { currentActiveCase = murder, coverUpCall = new TelephoneController.PhoneCall() };

Console.WriteLine("--- the game adds objectives");
murder.AddObjective(Goal(new ObjectiveTrigger { streetID = 1 }));
murder.AddObjective(Goal(new ObjectiveTrigger { addressID = 12 }));
murder.AddObjective(Goal(new ObjectiveTrigger { room = dispensary }));
// The warehouse's name contains "Unknown", and the tests expect such places to be left off the
// board.
murder.AddObjective(Goal(new ObjectiveTrigger { node = warehouseFloor }));
murder.AddObjective(Goal(new ObjectiveTrigger { triggerType = ObjectiveTriggerType.makeCall, gameLocation = diner, evidence = booth.telephoneEntry }));
ring.AddObjective(Goal(new ObjectiveTrigger { addressID = 11 }));
ring.AddObjective(Goal(new ObjectiveTrigger { node = paths.nodeMap[new Vector3(5, 0, 0)] }));
// Two one-second frames give the plug-in's frame scan enough time to run; the tests show that half
// a second is not enough.
Frames(2);

Console.WriteLine("--- asking a citizen about a sighting");
// While dialogMode is true the sighting is only checked and logged; the pin waits until the
// conversation ends.
InteractionController.Instance.dialogMode = true;
otto.RevealSighting(ada, true, true, new SpeechController(), true);
// Naming Ada's workplace right after the sighting is logged as a true statement, since her
// employer's address is the diner.
Strings.GetContainedValue("citizen", "name", ada.job.employer.address);
Frames(2);
Console.WriteLine("--- the conversation ends");
InteractionController.Instance.dialogMode = false;
Frames(2);

Console.WriteLine("--- the murderer's clean-up call");
// The "cleanupreward" word opens the clean-up call window, and the first place named after it is
// the one kept.
Strings.GetContainedValue("killer", "cleanupreward", killer);
Strings.GetContainedValue("location", "name", hardware);
// Pinning waits for the call's message; either message state is enough, and later frames only log
// that the place is already pinned.
MurderController.Instance.coverUpCall.state = TelephoneController.CallState.OnCallMessageAboutToPlay;
Frames(1);
MurderController.Instance.coverUpCall.state = TelephoneController.CallState.OnCallMessagePlaying;
Frames(2);

foreach (var c in panel.activeCases)
{
    Console.WriteLine($"Board of {c.name}: {c.caseElements.Count} pinned");
    foreach (var e in c.caseElements)
    {
        // Phone evidence is printed by its number, and any other evidence by the name stored under
        // DataKey.name.
        var tel = e.evidence.TryCast<EvidenceTelephone>();
        Console.WriteLine($"  {(tel != null ? tel.telephone.numberString : e.evidence.customNames[Evidence.DataKey.name])} [{string.Join(", ", e.keys)}]");
    }
}

// Being generic, Place returns the street or address with its own type, so the result can be added
// to streetDirectory or addressDictionary.
T Place<T>(T place, string name) where T : NewGameLocation
{
    place.name = name;
    place.evidenceEntry = new Evidence();
    return place;
}

NewAddress Address(int id, string name) => city.addressDictionary[id] = Place(new NewAddress(), name);

// The node map is keyed by exact coordinates; lookups from real positions round first.
NewNode Node(Vector3 coord, NewGameLocation place, NewRoom room) => paths.nodeMap[coord] = new NewNode { nodeCoord = coord, gameLocation = place, room = room };

Objective Goal(ObjectiveTrigger trigger)
{
    var objective = new Objective();
    objective.queueElement.triggers.Add(trigger);
    return objective;
}

// Each second becomes one engine frame that adds 1 to Time.unscaledTime, and the plug-in's timed
// windows count that time.
void Frames(int seconds)
{
    for (int i = 0; i < seconds; i++) FrameLoop.Run(1f);
}
