/*
 * Checks the second ticket window: a copy of the map's TicketStation, found as "TicketStation
 * (ParkEditor window 2)", placed per scene from window2.json together with its desk pieces, a
 * computer, a printer and a switch. Each test starts a fresh game through Park.Start with a given
 * window2.json, runs game time with Game.Run and reads the scene by name. On the host the clone
 * and pieces are network-spawned; on a client they are built only when
 * NetworkManager.PrefabHandler is asked for their hashes. Edits through SecondWindow change
 * SecondWindow.Current, and most reach the scene only after about half a second.
 */
using System.Text.Json;
using I2.Loc;
using ParkEditor;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SecondWindowTests
{
    static TicketStation Original => Park.Find("TicketStation").GetComponent<TicketStation>();
    /// <summary>
    /// A piece's interactable sits on its first child.
    /// </summary>
    static InteractableBase Button(Transform piece) => piece.GetChild(0).GetComponent<InteractableBase>();
    /// <summary>
    /// Sorted by object name so the labels come in a fixed order.
    /// </summary>
    static string[] Texts(Transform piece) => piece.GetComponentsInChildren<TMP_Text>().OrderBy(t => t.name).Select(t => t.text).ToArray();

    [Fact]
    public void Host_SpawnsTheCloneAndItsDeskAtThePlacement_AndTheNextScenesOwn()
    {
        // Placed[..^1] drops the closing bracket so a second entry for the Beach scene can be
        // appended, giving one placement per scene.
        Park.Start(window2: Park.Placed[..^1] + """,{"Scene":"Beach","Pos":[0,0,-9],"Yaw":0}]""");
        Game.Run(0.2f);

        var clone = Park.Clone;
        Park.Near(new(6, 0, 0), clone.position);
        Assert.Equal(90f, clone.eulerAngles.y, 2);
        var no = clone.GetComponent<NetworkObject>();
        Assert.True(no.IsSpawned);
        Assert.Equal(SecondWindow.Hash, no.GlobalObjectIdHash);
        var station = clone.GetComponent<TicketStation>();
        Assert.Same(Original.Queue, station.Queue);
        Assert.False(station.CanBeUsedByStaff);
        // The computer at its twin's pose turned with the window, the printer at its saved pose.
        var pc = Park.Find(SecondWindow.PcName);
        Park.Near(new(6, 1, -3), pc.position);
        Assert.True(pc.GetComponent<NetworkObject>().IsSpawned);
        // Placed's Printer array holds position (10,1,10), rotation (0,0,0,1) and scale 2, in that
        // order.
        Park.Near(new(10, 1, 10), Park.Find(SecondWindow.PrinterName).position);
        Park.Near(new(2, 2, 2), Park.Find(SecondWindow.PrinterName).localScale);
        Assert.True(Park.Find(SecondWindow.SwitchName) != null);
        // Placed had no Pc entry; after the spawn the computer's pose is in the saved file.
        Assert.NotNull(JsonSerializer.Deserialize<List<WindowPlacement>>(Park.Saved("window2.json"))![0].Pc);

        SceneManager.LoadScene("Beach");
        Game.BuildMap();
        Game.Run(0.2f);
        Park.Near(new(0, 0, -9), Park.Clone.position);
    }

    [Fact]
    public void MapWithoutADesk_LoggedOnce_AndTheDeskNotRetried()
    {
        Park.Start(window2: Park.Placed);
        UnityEngine.Object.Destroy(Park.Find("TicketDesk").gameObject);
        var log = Park.Log(() => Game.Run(1f));
        Assert.True(Park.Clone != null);
        // Without the desk the clone still appears, and the missing desk is logged once over a
        // second of passes.
        Assert.Single(log.Split("Second desk: no ticket printer/computer").Skip(1));
    }

    [Fact]
    public void Changes_RespawnOnlyAfterTheirDelay()
    {
        Park.Start(window2: Park.Placed);
        Game.Run(0.2f);
        var clone = Park.Clone;

        SecondWindow.Place(new(20, 0, 0));
        // After 0.3 s the clone is still at its old spot; only once 0.5 s have passed has the
        // guest spot moved to the new point.
        Game.Run(0.3f);
        Park.Near(new(6, 0, 0), Park.Clone.position);
        Game.Run(0.2f);
        Park.Near(new(20, 0, 0), SecondWindow.PreviewPoints()[0].pos);

        // Fetched again so the check below compares against the clone as it is after the placement
        // change; moving one piece leaves that clone in place.
        clone = Park.Clone;
        SecondWindow.SetPiecePose(Park.Find(SecondWindow.PcName), new(1, 1, 1), Quaternion.identity, 1);
        Game.Run(0.3f);
        Park.Near(new(6, 1, -3), Park.Find(SecondWindow.PcName).position); // its saved pose carried over
        Game.Run(0.2f);
        Park.Near(new(1, 1, 1), Park.Find(SecondWindow.PcName).position);
        Assert.Same(clone, Park.Clone);
    }

    [Fact]
    public void Client_BuildsTheHostsSpawnsThroughTheHandlers_AndDestroysOnDespawn()
    {
        var handlers = Park.Start(host: false, window2: Park.Placed).PrefabHandler;
        Game.Run(0.2f);
        Assert.True(Park.Clone == null);

        // A client builds the clone only here, from the host's hash, position and rotation.
        var clone = handlers.HandleNetworkPrefabSpawn(SecondWindow.Hash, 0, new(6, 0, 0), Quaternion.Euler(0, 90, 0));
        Assert.True(clone.IsSpawned);
        Assert.Same(clone.transform, Park.Clone);
        var pc = handlers.HandleNetworkPrefabSpawn(SecondWindow.PcHash, 0, new(1, 1, 1), Quaternion.identity);
        Assert.Equal(SecondWindow.PcName, pc.name);
        Park.Near(new(1, 1, 1), pc.transform.position);
        // One copy of the desk: the printer and the switch wait for their own spawns.
        var waiting = Park.Find("ParkEditor (inactive copies)");
        // The printer and the switch are the two children; each of the two spawns below takes one
        // out, leaving none.
        Assert.Equal(2, waiting.childCount);
        Assert.Equal(SecondWindow.PrinterName, handlers.HandleNetworkPrefabSpawn(SecondWindow.PrinterHash, 0, default, Quaternion.identity).name);
        Assert.Equal(SecondWindow.SwitchName, handlers.HandleNetworkPrefabSpawn(SecondWindow.SwitchHash, 0, default, Quaternion.identity).name);
        Assert.Equal(0, waiting.childCount);

        handlers.HandleNetworkPrefabDestroy(clone);
        Assert.True(clone == null);
    }

    [Fact]
    public void Dispatch_SendsTheFrontGuestToTheFreeWindow_AndEveryoneAwayFromAClosedOne()
    {
        Park.Start(window2: Park.Placed);
        Game.Run(0.2f);
        var (a, b) = (Original, Park.Clone.GetComponent<TicketStation>());
        var guests = a.Queue.Queue;

        a.AreInteractionSlotsFree = false;
        Game.Run(0.1f);
        // Only the front guest is sent to the free window; the next guest keeps the original.
        Assert.Same(b, guests[0].TargetInteraction);
        Assert.Same(a, guests[1].TargetInteraction);

        b.AreInteractionSlotsFree = false;
        Game.Run(0.1f);
        Assert.Same(b, guests[0].TargetInteraction); // both busy: kept
        a.AreInteractionSlotsFree = true;
        Game.Run(0.1f);
        // The front guest returns to the original once it is free while window 2 is still busy.
        Assert.Same(a, guests[0].TargetInteraction);

        guests[1].TargetInteraction = guests[2].TargetInteraction = b;
        // Closing window 2 sends every guest aimed at it back to the original.
        SecondWindow.Current!.Closed = true;
        Game.Run(0.1f);
        Assert.All(guests, g => Assert.Same(a, g.TargetInteraction));
    }

    [Fact]
    public void Switch_OnTheHost_ClosesAndOpensWindow2()
    {
        Park.Start(window2: Park.Placed);
        Game.Run(0.2f);
        string? message = null;
        SecondWindow.Notify = m => message = m;
        var piece = Park.Find(SecondWindow.SwitchName);
        var button = Button(piece);
        Assert.IsType<InteractableBase>(button);
        Assert.True(button.OnlyAllowHostInteract);
        Assert.True(piece.GetComponentsInChildren<Collider>()[0].enabled);
        var dome = piece.GetComponentsInChildren<Renderer>()[0].materials[0];
        Assert.Equal(new[] { "WINDOW 2", "OPEN", "OPEN" }, Texts(piece));

        button.OnInteraction.Invoke();
        Assert.True(SecondWindow.Current!.Closed);
        Assert.Contains("\"Closed\":true", Park.Saved("window2.json"));
        Assert.False(Park.Clone.GetComponent<TicketStation>().CanBeUsedByVisitor);
        Assert.Equal(new[] { "WINDOW 2", "CLOSED", "CLOSED" }, Texts(piece));
        // GetComponentsInChildren gives child order, not the name order Texts uses.
        Assert.Equal(new Color(1f, 0.2f, 0.15f), piece.GetComponentsInChildren<TMP_Text>()[1].color);
        Assert.Equal(new Color(1f, 0.2f, 0.15f), dome.GetColor("_BaseColor"));
        Assert.Null(dome.GetTexture("_BaseMap"));
        Assert.Equal("Второе окно кассы закрыто", message);
        // The copied button's own action (opening the park gate) is off on the switch.
        Assert.True(Park.Find("ParkGate").gameObject.activeSelf);

        button.OnInteraction.Invoke();
        Assert.True(Park.Clone.GetComponent<TicketStation>().CanBeUsedByVisitor);
        Assert.Equal(new[] { "WINDOW 2", "OPEN", "OPEN" }, Texts(piece));
        Assert.Equal(new Color(0.2f, 0.95f, 0.3f), dome.GetColor("_BaseColor"));
        Assert.Equal("Второе окно кассы открыто", message);
        // The map's own open button still opens the gate, so only the copy on the switch lost that
        // action.
        Park.Find("OpenParkButton").GetComponent<InteractableBase>().OnInteraction.Invoke();
        Assert.False(Park.Find("ParkGate").gameObject.activeSelf);
    }

    [Fact]
    public void Switch_OnAClient_OnlyGivesAMessage()
    {
        var handlers = Park.Start(host: false, window2: Park.Placed).PrefabHandler;
        Game.Run(0.2f);
        string? message = null;
        SecondWindow.Notify = m => message = m;
        var piece = handlers.HandleNetworkPrefabSpawn(SecondWindow.SwitchHash, 0, default, Quaternion.identity).transform;
        // A client shows the sign but leaves both state labels empty.
        Assert.Equal(new[] { "WINDOW 2", "", "" }, Texts(piece));

        Button(piece).OnInteraction.Invoke();
        Assert.Equal("Открыть/закрыть второе окно может хост", message);
        Assert.False(SecondWindow.Current!.Closed);
        // The file is exactly what Park.Start wrote, so nothing was saved.
        Assert.Equal(Park.Placed, Park.Saved("window2.json"));
    }

    [Fact]
    public void Switch_FollowsTheGamesLanguage_WithFallbacks_AndItsPromptIsATerm()
    {
        Park.Start(window2: Park.Placed);
        var source = new LanguageSourceData();
        // The source lists only en and de, so the prompt term below gets entries for those two.
        source.mLanguages.AddRange(new[] { new LanguageData { Code = "en" }, new LanguageData { Code = "de" } });
        LocalizationManager.Sources.Add(source);
        Game.Run(0.2f);
        var piece = Park.Find(SecondWindow.SwitchName);

        // zh-Hant and pt-BR get their own signs, an unknown code falls back to English, and de
        // gives German; each step runs over a second so the sign is refreshed.
        foreach (var (code, sign) in new[] { ("zh-Hant", "2號窗口"), ("pt-BR", "BILHETERIA 2"), ("xx", "WINDOW 2"), ("de", "SCHALTER 2") })
        {
            LocalizationManager.CurrentLanguageCode = code;
            Game.Run(1.1f);
            Assert.Equal(sign, Texts(piece)[0]);
        }
        var term = source.GetTermData("ParkEditor/Window2Switch");
        Assert.Equal(new[] { "Window 2: open / close", "Schalter 2: öffnen / schließen" }, term.Languages);
        Assert.Equal(term.Term, Button(piece).LocalizedInteractionName.mTerm);
    }

    [Fact]
    public void Place_RefusesWithAMessage_OrPutsTheGuestSpotOnThePoint()
    {
        Park.Start(host: false);
        // A client is refused first; with the station kept but its Interaction Position gone a
        // different message comes, and once the station itself is gone the station message takes
        // over, so the station is checked before its guest spot.
        Assert.Equal("Второе окно ставит только хост", SecondWindow.Place(default));
        Park.Start();
        UnityEngine.Object.Destroy(Park.Find("Interaction Position").gameObject);
        Assert.Equal("У кассы нет точки для гостя", SecondWindow.Place(default));
        UnityEngine.Object.Destroy(Park.Find("TicketStation").gameObject);
        Assert.Equal("На этой карте нет кассы", SecondWindow.Place(default));

        Park.Start();
        Assert.Equal("Второе окно кассы поставлено", SecondWindow.Place(new(10, 0, 10)));
        Game.Run(0.3f);
        Assert.True(Park.Clone == null); // not before its delay
        Game.Run(0.2f);
        Park.Near(new(10, 0, 10), SecondWindow.PreviewPoints()[0].pos);
        Assert.Equal(0f, Park.Clone.eulerAngles.y, 2); // a first placement takes the original's turn

        Park.Start(window2: Park.Placed);
        SecondWindow.Place(new(10, 0, 10));
        Game.Run(0.5f);
        Park.Near(new(10, 0, 10), SecondWindow.PreviewPoints()[0].pos);
        Assert.Equal(90f, Park.Clone.eulerAngles.y, 2); // the saved turn is kept
    }

    [Fact]
    public void Nudge_TurnsAboutTheGuestSpot_AndMovesTheWindow()
    {
        Park.Start(window2: Park.Placed);
        // Nudging turns about the guest spot: the yaw goes from 90 to 180 while the guest spot
        // stays at (7.5,0,0), 1.5 m from the saved Pos (6,0,0). The second nudge then moves the
        // window and its spot 1 m along x, to 8.5.
        SecondWindow.Nudge(default, 90);
        Game.Run(0.5f);
        Assert.Equal(180f, Park.Clone.eulerAngles.y, 2);
        Park.Near(new(7.5f, 0, 0), SecondWindow.PreviewPoints()[0].pos);

        SecondWindow.Nudge(new(1, 0, 0), 0);
        Game.Run(0.5f);
        Park.Near(new(8.5f, 0, 0), SecondWindow.PreviewPoints()[0].pos);
    }

    [Fact]
    public void Remove_DropsThePlacement_AndDespawnsWindowAndDesk()
    {
        Park.Start(window2: Park.Placed);
        Game.Run(0.2f);
        var pc = Park.Find(SecondWindow.PcName);

        Assert.Equal("Второе окно кассы убрано", SecondWindow.Remove());
        Game.Run(0.5f);
        Assert.True(Park.Clone == null);
        Assert.True(pc == null);
        // With its one placement removed the saved list is empty, and a second Remove finds
        // nothing.
        Assert.Equal("[]", Park.Saved("window2.json"));
        Assert.Equal("Второго окна нет", SecondWindow.Remove());
    }

    [Fact]
    public void CopyPlacement_MapsAnotherScenesPlacement_AndBacksUpTheFile()
    {
        const string other = """[{"Scene":"Other","Pos":[1,0,2],"Yaw":300,"Pc":[1,1,1,0,0,0,1,1.5]}]""";
        Park.Start(window2: other);

        // No placement is saved for that scene, so nothing is copied.
        Assert.False(SecondWindow.CopyPlacement("Nowhere", v => v, Quaternion.identity));
        Assert.True(SecondWindow.CopyPlacement("Other", v => v + new Vector3(10, 0, 0), Quaternion.Euler(0, 90, 0)));

        // The file as it was before the copy is kept beside it.
        Assert.Equal(other, File.ReadAllText(Path.Combine(Park.Dir, "ParkEditor", "window2.before-copy.json")));
        var p = SecondWindow.Current!;
        // Other's Pos (1,0,2) plus 10 on x gives (11,0,2); Yaw 300 plus the 90° turn is 390, read
        // as 30. The Pc position (1,1,1) becomes (11,1,1), its identity rotation turned 90° about
        // y becomes (0,0.7071,0,0.7071), and its scale 1.5 is kept; there is no Printer to map.
        Assert.Equal(new[] { 11f, 0, 2 }, p.Pos);
        Assert.Equal(30f, p.Yaw, 3);
        Assert.Equal(new[] { 11f, 1, 1, 0, 0.7071f, 0, 0.7071f, 1.5f }, p.Pc!.Select(f => MathF.Round(f, 4)));
        Assert.Null(p.Printer);
        Game.Run(0.5f);
        Park.Near(new(11, 0, 2), Park.Clone.position);
    }

    [Fact]
    public void PieceSetters_MoveResetFindAndNameAPiece()
    {
        Park.Start(window2: Park.Placed);
        Game.Run(0.2f);
        var pc = Park.Find(SecondWindow.PcName);
        // PieceRoot finds the piece from one of its children, and gives null for the map's own
        // computer.
        Assert.Same(pc, SecondWindow.PieceRoot(pc.GetChild(0)));
        Assert.True(SecondWindow.PieceRoot(Park.Find("TicketComputer")) == null);
        Assert.Equal("компьютер 2", SecondWindow.PieceTitle(pc));
        Assert.Equal("кнопка окна 2", SecondWindow.PieceTitle(Park.Find(SecondWindow.SwitchName)));

        SecondWindow.SetPiecePose(pc, new(1, 1, 1), Quaternion.Euler(0, 45, 0), 2);
        Game.Run(0.5f);
        pc = Park.Find(SecondWindow.PcName);
        Park.Near(new(1, 1, 1), pc.position);
        Park.Near(new(2, 2, 2), pc.localScale);

        // ResetPiece returns the computer to its pose at the window, (6,1,-3), with scale 1.
        Assert.Equal("Вернул на место у окна 2: компьютер 2", SecondWindow.ResetPiece(pc));
        Game.Run(0.2f);
        pc = Park.Find(SecondWindow.PcName);
        Park.Near(new(6, 1, -3), pc.position);
        Park.Near(Vector3.one, pc.localScale);
    }

    [Fact]
    public void PreviewPoints_LabelTheClonesGuestCashierAndExitPoints()
    {
        Park.Start(window2: Park.Placed);
        Assert.Empty(SecondWindow.PreviewPoints());
        Game.Run(0.2f);

        var points = SecondWindow.PreviewPoints();
        // Guest, cashier and exit points come in that order; for Pos (6,0,0) and yaw 90 they sit
        // at (7.5,0,0), (5,0,0) and (7,0,-1.5).
        Assert.Equal(new[] { "ГОСТЬ (окно 2)", "КАССИР 2 (только игрок)", "выход 2" }, points.Select(p => p.tip));
        Park.Near(new(7.5f, 0, 0), points[0].pos);
        Park.Near(new(5, 0, 0), points[1].pos);
        Park.Near(new(7, 0, -1.5f), points[2].pos);
        SecondWindow.Current!.Closed = true;
        // Closing window 2 changes the guest label.
        Assert.Equal("ГОСТЬ (окно 2 закрыто)", SecondWindow.PreviewPoints()[0].tip);
    }
}
