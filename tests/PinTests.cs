/*
 * Checks, through xUnit, what the plug-in pins on case boards: the places named by objective
 * triggers, both when a case gains the objective and at a later frame scan; phones for call
 * objectives; the sighting place after a conversation; and the place named in the murderer's
 * clean-up call. Each test starts in a world built by the constructor, with one side job whose
 * target has a home and a workplace, and a murder case that is the panel's active case. Helpers
 * build single-trigger objectives, read a board as names or phone numbers, and capture the console
 * so that the plug-in's log lines can be searched and counted.
 */
using System;
using System.IO;
using System.Linq;
using SoDPinObjectiveLeads;
using UnityEngine;
using Xunit;
using T = Objective.ObjectiveTrigger;

// The plug-in is loaded once, as the loader does; its state is static, so the
// tests of this one class run one at a time, each in a new game world.
public class PinTests
{
    static PinTests() { new Plugin().Load(); }

    readonly CasePanelController panel;
    readonly Case murder, job;
    readonly Human target;

    public PinTests()
    {
        // What an earlier test left queued goes to a throwaway case, and
        // every window closes.
        CasePanelController.Instance = new CasePanelController { activeCase = new Case { name = "drain" } };
        // A single 31-second frame outlasts both the three-second sighting checks and the clean-up
        // window, which ends before 30.5 seconds, so no timed state carries into the next test.
        FrameLoop.Run(31f);
        CityData.Instance = new CityData();
        PathFinder.Instance = new PathFinder();
        SessionData.Instance = new SessionData();
        InteractionController.Instance = new InteractionController();
        // The random id makes every case name unique, so log lines counted by case name cannot
        // match a case from another test.
        string id = Guid.NewGuid().ToString("N");
        // Home and Work are the target's own places, which the side job treats as answers.
        target = new Human { name = "Target", home = Address("Home"), job = new Occupation { employer = new Company { address = Address("Work") } } };
        job = new Case { name = "job " + id, caseType = Case.CaseType.SideJob, job = new SideJob { purp = target } };
        murder = new Case { name = "murder " + id, caseType = Case.CaseType.Murder };
        panel = CasePanelController.Instance = new CasePanelController { activeCase = murder };
        // The side job is listed before the murder case; the clean-up fallback has to skip it to
        // reach the murder case.
        panel.activeCases.Add(job);
        panel.activeCases.Add(murder);
        // A new call starts in the default state, Ringing, so no clean-up pin is made until a test
        // sets a message state.
        MurderController.Instance = new MurderController { coverUpCall = new TelephoneController.PhoneCall() };
    }

    /// <summary>
    /// These addresses are not put in addressDictionary, so a trigger reaches them only through
    /// gameLocation.
    /// </summary>
    static NewAddress Address(string name) => new NewAddress { name = name, evidenceEntry = new Evidence() };

    static Objective Goal(T trigger)
    {
        var objective = new Objective();
        objective.queueElement.triggers.Add(trigger);
        return objective;
    }

    /// <summary>
    /// Phone evidence reads as its number, so number 9 gives "000-0009" (9 / 10000 = 0 and 9 %
    /// 10000 = 9); other evidence reads as its stored name.
    /// </summary>
    static string[] Board(Case c) => c.caseElements
        .Select(e => e.evidence.TryCast<EvidenceTelephone>()?.telephone.numberString ?? e.evidence.customNames[Evidence.DataKey.name]).ToArray();

    /// <summary>
    /// The plug-in's log is written to standard output, so the test captures it by swapping
    /// Console.Out; the finally block puts the console back even when the action throws.
    /// </summary>
    static string Logged(Action act)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { act(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// Counts the lines that contain the text, so a test can require a message to be logged exactly
    /// once.
    /// </summary>
    static int Count(string log, string text) => log.Split('\n').Count(l => l.Contains(text));

    [Fact]
    public void ObjectivePlaceIsPinnedWhenTheCaseGainsIt()
    {
        var bar = Address("Rook Bar");
        bar.telephones.Add(new Telephone { number = 1 });
        Cursor.visible = true;
        job.AddObjective(Goal(new T { gameLocation = bar }));
        Assert.Equal(new[] { "Rook Bar" }, Board(job));
        Assert.Equal(new[] { Evidence.DataKey.address, Evidence.DataKey.name, Evidence.DataKey.location }, job.caseElements[0].keys);
        Assert.False(Cursor.visible);
        FrameLoop.Run(1f);
        Assert.Single(Board(job));
    }

    [Fact]
    public void ScanPinsThePlaceOfEachKindOfTrigger()
    {
        var places = Enumerable.Range(0, 5).Select(i => Address("P" + i)).ToArray();
        CityData.Instance.addressDictionary[40] = places[4];
        CityData.Instance.streetDirectory.Add(new NewStreet { streetID = 8, name = "Pier Road", evidenceEntry = new Evidence() });
        CityData.Instance.streetDirectory.Add(new NewStreet { streetID = 9, name = "Kiln Road", evidenceEntry = new Evidence() });
        var objective = Goal(new T { room = new NewRoom { gameLocation = places[0] } });
        objective.queueElement.triggers.Add(new T { door = new NewDoor { wall = new NewWall { node = new NewNode { gameLocation = places[1] } } } });
        objective.appliedProgress.Add(new T { node = new NewNode { gameLocation = places[2] } });
        objective.objectiveAddOn = new T { interactable = new Interactable { node = new NewNode { gameLocation = places[3] } } };
        murder.currentActiveObjectives.Add(objective);
        murder.currentActiveObjectives.Add(Goal(new T { addressID = 40 }));
        murder.currentActiveObjectives.Add(Goal(new T { streetID = 9 }));
        FrameLoop.Run(0.5f);
        Assert.Empty(Board(murder));
        FrameLoop.Run(0.5f);
        Assert.Equal(new[] { "P0", "P1", "P2", "P3", "P4", "Kiln Road" }, Board(murder));
    }

    [Fact]
    public void UnnamedUnknownFinishedAndCancelledAreNotPinned()
    {
        murder.AddObjective(Goal(new T { gameLocation = Address("") }));
        murder.AddObjective(Goal(new T { gameLocation = Address("The UNKNOWN Loft") }));
        var done = Goal(new T { gameLocation = Address("Done") });
        done.isComplete = true;
        var cancelled = Goal(new T { gameLocation = Address("Cancelled") });
        cancelled.isCancelled = true;
        murder.AddObjective(done);
        murder.AddObjective(cancelled);
        FrameLoop.Run(1f);
        Assert.Empty(Board(murder));
    }

    [Fact]
    public void PlaceOrPhoneAlreadyPinnedIsNotPinnedAgain()
    {
        var bar = Address("Rook Bar");
        var phone = new Telephone { number = 1 };
        phone.CreateEvidence();
        bar.telephones.Add(phone);
        panel.PinToCasePanel(murder, bar.evidenceEntry, Evidence.DataKey.address, true, Vector2.zero, false);
        panel.PinToCasePanel(murder, phone.telephoneEntry, Evidence.DataKey.telephoneNumber, true, Vector2.zero, false);
        string log = Logged(() => murder.AddObjective(Goal(new T { triggerType = Objective.ObjectiveTriggerType.callNumber, gameLocation = bar })));
        Assert.Equal(2, murder.caseElements.Count);
        Assert.Contains("location already pinned, skipped Rook Bar", log);
        Assert.Contains("phone already pinned, skipped 000-0001", log);
        murder.caseElements.Clear();
        FrameLoop.Run(1f);
        Assert.Empty(murder.caseElements);
    }

    [Fact]
    public void CallObjectivePinsItsPhoneAndTwoPhonesAtThePlace()
    {
        var diner = Address("Diner");
        for (int i = 1; i <= 3; i++) diner.telephones.Add(new Telephone { number = i });
        var own = new Telephone { number = 9 };
        own.CreateEvidence();
        murder.AddObjective(Goal(new T { triggerType = Objective.ObjectiveTriggerType.makeCall, gameLocation = diner, evidence = own.telephoneEntry }));
        Assert.Equal(new[] { "Diner", "000-0009", "000-0001", "000-0002" }, Board(murder));
        Assert.Equal(new[] { Evidence.DataKey.telephoneNumber }, murder.caseElements[1].keys);
    }

    [Fact]
    public void CaseTypesTurnedOffAreLeftAlone()
    {
        var other = new Case { name = murder.name + " other", caseType = Case.CaseType.Custom };
        Plugin.IncludeMurder.Value = false;
        Plugin.IncludeSideJobs.Value = false;
        try
        {
            string log = Logged(() =>
            {
                foreach (var c in new[] { murder, job, other })
                {
                    c.AddObjective(Goal(new T { gameLocation = Address("Kiln Road") }));
                    c.AddObjective(Goal(new T { gameLocation = Address("Pier Road") }));
                }
            });
            Assert.Empty(Board(murder));
            Assert.Empty(Board(job));
            Assert.Equal(new[] { "Kiln Road", "Pier Road" }, Board(other));
            Assert.Equal(1, Count(log, $"case={job.name} type=SideJob skipped: type not wanted"));
        }
        finally { Plugin.IncludeMurder.Value = Plugin.IncludeSideJobs.Value = true; }
    }

    [Fact]
    public void SideJobAnswersAreWithheld()
    {
        var locker = Address("Locker");
        job.job.activeJobItems[1] = new Interactable { spawnNode = new NewNode { gameLocation = locker } };
        string log = Logged(() =>
        {
            foreach (var place in new NewGameLocation[] { target.home, target.job.employer.address, locker, Address("Lead") })
                job.AddObjective(Goal(new T { gameLocation = place }));
            FrameLoop.Run(1f);
        });
        Assert.Equal(new[] { "Lead" }, Board(job));
        Assert.Equal(1, Count(log, "it is an answer: Home"));
        Assert.Contains("it is an answer: Work", log);
        Assert.Contains("it is an answer: Locker", log);
    }

    /// <summary>
    /// Puts Mill Lane at node (5, 0, 0), which a sighting at x = 5.2 reaches by rounding.
    /// </summary>
    NewStreet SightingStreet()
    {
        var lane = new NewStreet { name = "Mill Lane", evidenceEntry = new Evidence() };
        PathFinder.Instance.nodeMap[new Vector3(5, 0, 0)] = new NewNode { gameLocation = lane };
        return lane;
    }

    [Fact]
    public void SightingPlaceIsPinnedOnlyAfterTheConversation()
    {
        SightingStreet();
        var witness = new Human { name = "Witness" };
        witness.lastSightings[target] = new Human.Sighting { node = new Vector3(5.2f, 0, 0) };
        InteractionController.Instance.dialogMode = true;
        string log = Logged(() =>
        {
            witness.RevealSighting(target, true, true, new SpeechController(), true);
            FrameLoop.Run(1f);
        });
        Assert.Contains("[SIGHT] ask: Witness about Target", log);
        Assert.Contains("| at street 'Mill Lane' floor 0 | heading nowhere", log);
        Assert.Contains("[SIGHT] check: says 'Mill Lane' about Target: true (where the sighting was)", log);
        Assert.Empty(Board(murder));
        InteractionController.Instance.dialogMode = false;
        FrameLoop.Run(1f);
        Assert.Equal(new[] { "Mill Lane" }, Board(murder));
    }

    [Fact]
    public void SightingChecksTellTrueFromWrongForThreeSeconds()
    {
        SightingStreet();
        var road = new NewStreet { name = "Kiln Road" };
        string log = Logged(() =>
        {
            new Human().RevealSighting(target, new Human.Sighting { node = new Vector3(5, 0, 0) }, null);
            foreach (var place in new NewGameLocation[] { road, target.home, target.job.employer.address, Address("Elsewhere") })
                Strings.GetContainedValue("citizen", "name", place);
        });
        Assert.Contains("'Kiln Road' about Target: WRONG: the sighting was on Mill Lane", log);
        Assert.Contains("'Home' about Target: true (their home)", log);
        Assert.Contains("'Work' about Target: true (their workplace)", log);
        Assert.Contains("'Elsewhere' about Target: WRONG: home is Home, work is Work", log);
        FrameLoop.Run(3.5f);
        Assert.DoesNotContain("[SIGHT]", Logged(() => Strings.GetContainedValue("citizen", "name", road)));
    }

    [Fact]
    public void CleanUpCallPlaceIsPinnedOnTheMurderCaseOnce()
    {
        MurderController.Instance.currentActiveCase = murder;
        panel.activeCase = job;
        Strings.GetContainedValue("killer", "cleanupreward", new Human());
        Strings.GetContainedValue("location", "name", Address("Pell Hardware"));
        MurderController.Instance.coverUpCall.state = TelephoneController.CallState.OnCallMessagePlaying;
        string log = Logged(() => { for (int i = 0; i < 3; i++) FrameLoop.Run(1f); });
        Assert.Equal(new[] { "Pell Hardware" }, Board(murder));
        Assert.Equal(1, Count(log, "clean-up call place Pell Hardware was already pinned"));
    }

    [Fact]
    public void CleanUpCallNeedsTheWindowAndTheMessageAndFallsBackToTheFirstMurderCase()
    {
        var late = Address("Late");
        Strings.GetContainedValue("killer", "cleanupreward", null);
        Strings.GetContainedValue("location", "name", Address("Shop"));
        Strings.GetContainedValue("location", "name", late);
        Strings.GetContainedValue("killer", "cleanupreward", null);
        FrameLoop.Run(30.5f);
        Strings.GetContainedValue("location", "name", late);
        FrameLoop.Run(1f);
        Assert.Empty(Board(murder));
        MurderController.Instance.coverUpCall.state = TelephoneController.CallState.OnCallMessageAboutToPlay;
        FrameLoop.Run(1f);
        Assert.Equal(new[] { "Shop" }, Board(murder));
    }

    [Fact]
    public void EachSettingTurnedOffStopsItsPart()
    {
        Plugin.PinAddresses.Value = Plugin.PinPhones.Value = Plugin.PinSightings.Value = Plugin.IncludeMurder.Value = false;
        try
        {
            var diner = Address("Diner");
            diner.telephones.Add(new Telephone { number = 1 });
            job.AddObjective(Goal(new T { triggerType = Objective.ObjectiveTriggerType.answerPhone, gameLocation = diner }));
            MurderController.Instance.currentActiveCase = murder;
            MurderController.Instance.coverUpCall.state = TelephoneController.CallState.OnCallMessagePlaying;
            new Human().RevealSighting(target, (Human.Sighting)null, null);
            Strings.GetContainedValue("killer", "cleanupreward", null);
            Strings.GetContainedValue("location", "name", diner);
            FrameLoop.Run(1f);
            Assert.Empty(Board(job));
            Assert.Empty(Board(murder));
        }
        finally { Plugin.PinAddresses.Value = Plugin.PinPhones.Value = Plugin.PinSightings.Value = Plugin.IncludeMurder.Value = true; }
    }
}
