/*
 * Checks how saved moves from moves.json are applied to the map's objects. Each test calls
 * Park.Start to write the given moves into a fresh config folder and start the game, advances game
 * time with Game.Run and reads transforms back by name. Store.Moves holds the loaded moves, and
 * tests edit it in place between runs. SceneManager.LoadScene followed by Game.BuildMap gives
 * fresh objects, and moves and the once-only failure log start over for them.
 */
using ParkEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LayoutTests
{
    /// <summary>
    /// The gate's Rot is a 90° turn about y: x = z = 0 and y = w = sin 45° = cos 45° ≈ 0.7071,
    /// which eulerAngles reads back as y = 90. The computer is named by its parent path and gives
    /// no Scale.
    /// </summary>
    const string Moves = """
        [{"Path":"ParkGate","Pos":[1,2,3],"Rot":[0,0.7071068,0,0.7071068],"Scale":[2,2,2],"OrigPos":[0,0,12],"OrigRot":[0,0,0,1]},
         {"Path":"TicketDesk/TicketComputer","Pos":[5,1,5],"Rot":[0,0,0,1],"OrigPos":[3,1,0],"OrigRot":[0,0,0,1]}]
        """;

    [Fact]
    public void SavedMoves_AppliedOncePerObject_AndAgainWhenRecreated()
    {
        Park.Start(moves: Moves);
        Game.Run(0.1f);
        var gate = Park.Find("ParkGate");
        Park.Near(new(1, 2, 3), gate.position);
        Assert.Equal(90f, gate.eulerAngles.y, 2);
        Park.Near(new(2, 2, 2), gate.localScale);
        Park.Near(new(5, 1, 5), Park.Find("TicketComputer").position);
        Park.Near(Vector3.one, Park.Find("TicketComputer").localScale); // no saved scale

        // Moving the gate after its move was applied and running past a second shows the move is
        // not applied to the same object again.
        gate.position = Vector3.zero;
        Game.Run(1.1f);
        Park.Near(Vector3.zero, gate.position);

        SceneManager.LoadScene("Park");
        Game.BuildMap();
        Game.Run(1.1f);
        Park.Near(new(1, 2, 3), Park.Find("ParkGate").position);
    }

    [Fact]
    public void RefusedMove_PutBack_Dropped_AndTheSaveRewritten()
    {
        Park.Start(moves: Moves);
        // The gate now sits away from its saved OrigPos (0,0,12), and Apply is limited by the
        // filter to the gate; the test expects it to put the gate back at OrigPos and drop only
        // that move, from Store and from the file.
        Park.Find("ParkGate").position = new(9, 9, 9);

        var log = Park.Log(() => Layout.Apply(t => t.name == "ParkGate"));

        Park.Near(new(0, 0, 12), Park.Find("ParkGate").position);
        Park.Near(new(5, 1, 5), Park.Find("TicketComputer").position);
        Assert.Equal("TicketDesk/TicketComputer", Store.Moves.Single().Path);
        Assert.DoesNotContain("ParkGate", Park.Saved("moves.json"));
        Assert.Contains("Dropped saved move, put back: ParkGate", log);
    }

    [Fact]
    public void LayoutFailure_LoggedOnceUntilItNextSucceeds()
    {
        // A move without its rotation fails each time it is tried.
        Park.Start(moves: """[{"Path":"ParkGate","Pos":[1,2,3],"OrigPos":[0,0,12],"OrigRot":[0,0,0,1]}]""");
        // Splitting on the log prefix and skipping the first part counts its occurrences: one
        // occurrence gives two parts, so one part left means the failure was logged once over
        // about three seconds of passes.
        Assert.Single(Park.Log(() => Game.Run(3.1f)).Split("Booth layout:").Skip(1));

        Store.Moves[0].Rot = new[] { 0f, 0, 0, 1 };
        Assert.DoesNotContain("Booth layout:", Park.Log(() => Game.Run(1.1f)));
        Park.Near(new(1, 2, 3), Park.Find("ParkGate").position);

        Store.Moves[0].Rot = null!;
        SceneManager.LoadScene("Park");
        Game.BuildMap();
        Assert.Single(Park.Log(() => Game.Run(3.1f)).Split("Booth layout:").Skip(1));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MovedSpawner_CarriesItsRestingItems_OnTheHostOnly(bool host)
    {
        // The spawner moves 0.4 m along z and turns 90°.
        Park.Start(host, moves: """[{"Path":"ItemSpawner","Pos":[-3,0,0.4],"Rot":[0,0.7071068,0,0.7071068],"OrigPos":[-3,0,0],"OrigRot":[0,0,0,1]}]""");
        var spawner = Park.Find("ItemSpawner").GetComponent<ItemSpawner>();
        var nearNew = Item("Item C", new(-3, 0, 0.25f));
        var carried = Item("Item D", new(-3, 0, 0));
        carried.inInventory = true;
        spawner.LinkedItems.AddRange(new[] { nearNew, carried });

        Game.Run(0.1f);

        var a = Park.Find("Item A");
        // On the host the items follow the spawner's move: Item A, offset (-0.1,0,0) from the old
        // spot, turns 90° about y to (0,0,0.1) and lands at (-3,0,0.5); Item B, offset (0,0,0.1),
        // turns to (0.1,0,0) and lands at (-2.9,0,0.4). On a client both stay at their old spots.
        Park.Near(host ? new(-3, 0, 0.5f) : new(-3.1f, 0, 0), a.position);
        Park.Near(host ? new(-2.9f, 0, 0.4f) : new(-3, 0, 0.1f), Park.Find("Item B").position);
        // Item C lies 0.25 m from the old spot and 0.15 m from the new one, and Item D is in an
        // inventory; both are linked, yet neither moves.
        Park.Near(new(-3, 0, 0.25f), nearNew.transform.position);
        Park.Near(new(-3, 0, 0), carried.transform.position);
        // Each item is carried once.
        a.position = new(-3.1f, 0, 0);
        Game.Run(1.1f);
        Park.Near(new(-3.1f, 0, 0), a.position);
    }

    [Fact]
    public void SpawnerOf_MembershipFirst_ThenTheNearestWithin20cm()
    {
        Park.Start();
        // Scanned in this order, so neither the first in range nor the first near wins by mistake.
        Spawner(new(5.25f, 0, 0));
        // Item F at x 5.1 is 0.15 m from the spawner at 5.25 and 0.05 m from this one, so this one
        // wins as the nearest; it does not list Item E, which is also only 0.05 m away.
        var nearButNotListing = Spawner(new(5.05f, 0, 0));
        var member = Item("Item E", new(5, 0, 0));
        var listing = Spawner(new(9, 0, 0), member);
        var loose = Item("Item F", new(5.1f, 0, 0));
        var alone = Item("Item G", new(7, 0, 0));
        var handle = new GameObject("Handle").transform;
        handle.SetParent(member.transform, false);
        Game.Run(2.1f); // the spawners are scanned every two seconds

        // The handle is a child of Item E, so the lookup returns that item and the spawner listing
        // it, 4 m away, over the nearer one.
        Assert.Same(listing, Items.SpawnerOf(handle, out var item));
        Assert.Same(member, item);
        Assert.Same(nearButNotListing, Items.SpawnerOf(loose.transform, out _));
        // Item G at x 7 is 1.75 m from the nearest spawner, beyond 20 cm.
        Assert.True(Items.SpawnerOf(alone.transform, out _) == null);
        member.inInventory = true;
        Assert.True(Items.SpawnerOf(handle, out _) == null);
    }

    static BaseItem Item(string name, Vector3 at)
    {
        var item = new GameObject(name).AddComponent<BaseItem>();
        item.transform.position = at;
        return item;
    }

    static ItemSpawner Spawner(Vector3 at, BaseItem? item = null)
    {
        var spawner = new GameObject("Spawner").AddComponent<ItemSpawner>();
        spawner.transform.position = at;
        spawner.Item = item!;
        return spawner;
    }
}
