/*
 * Calls the static Rules methods directly on hand-built records, with no host. It covers picking,
 * dropping under a cooldown, parsing caps by alias, and the text forms of the records file and the
 * state packet.
 */
using System.Collections.Generic;
using Xunit;

namespace CyveNix.Tests
{
    // The rules the professions jobs rest on, called directly.
    public class RulesTests
    {
        /// <summary>
        /// Builds a record for host "h" and player Ada with the given choices, leaving LastDrop at
        /// its default.
        /// </summary>
        static Rules.Record With(params string[] chosen) { return new Rules.Record { Host = "h", Name = "Ada", Chosen = new List<string>(chosen) }; }

        [Fact]
        public void PickRefusesOverTheMaximumTwiceAndUnknown()
        {
            // CanPick returns null when the pick is allowed and the refusal text otherwise.
            Assert.Null(Rules.CanPick(With("Mining"), "Farming", 2));
            Assert.Equal("You already have 2 professions (Farming, Mining).", Rules.CanPick(With("Farming", "Mining"), "Cooking", 2));
            // A maximum of 0 refuses even the first pick.
            Assert.NotNull(Rules.CanPick(With(), "Farming", 0));
            // A duplicate is reported even when the maximum of 5 would allow another pick, so that
            // check comes first.
            Assert.Equal("You already have Mining.", Rules.CanPick(With("Mining"), "Mining", 5));
            // An unknown word normalizes to null, and CanPick on null lists the professions in
            // this order.
            Assert.Null(Rules.Normalize("tailor"));
            Assert.StartsWith("Unknown profession. Choose from: Blacksmithing, Building, Cooking, Exploration, Farming, Fishing, Alchemist,", Rules.CanPick(With(), Rules.Normalize("tailor"), 2));
            // Normalize trims spaces and maps other titles, such as Mystic Crafting and Alchemist,
            // to Jewelcrafting.
            Assert.Equal("Jewelcrafting", Rules.Normalize(" Mystic Crafting "));
            Assert.Equal("Jewelcrafting", Rules.Normalize("Alchemist"));   // the title the window shows
        }

        [Fact]
        public void DropNeedsPermissionTheProfessionAndTheCooldownOver()
        {
            Rules.Record r = With("Mining");
            // The arguments after the name are: drops allowed, cooldown in hours, and now in
            // seconds. LastDrop 1000 with 1.5 h (5400 s) means drops open again at 6400.
            r.LastDrop = 1000;
            Assert.Equal("Professions can't be dropped on this server.", Rules.CanDrop(r, "Mining", false, 168, 1000000));
            // At 1001 a 1 h cooldown would still be running, so the check for holding the
            // profession comes before the cooldown check.
            Assert.Equal("You don't have that profession.", Rules.CanDrop(r, "Farming", true, 1, 1001));
            // At 2800 there are 3600 s left, shown as "1h 0m".
            Assert.Equal("You can drop a profession again in 1h 0m.", Rules.CanDrop(r, "Mining", true, 1.5, 2800));
            // At 6370 only 30 s are left, which still shows as "1m". At exactly 6400 the drop is
            // allowed.
            Assert.Equal("You can drop a profession again in 1m.", Rules.CanDrop(r, "Mining", true, 1.5, 6370));
            Assert.Null(Rules.CanDrop(r, "Mining", true, 1.5, 6400));
            // A cooldown of 0 allows a drop straight away.
            Assert.Null(Rules.CanDrop(r, "Mining", true, 0, 1001));
            // A record that has never dropped (LastDrop 0) can drop even at now = 5 with 168 h.
            Assert.Null(Rules.CanDrop(With("Mining"), "Mining", true, 168, 5));
            // 90061 s is 1 d 1 h 1 m 1 s, and only days and hours are shown.
            Assert.Equal("1d 1h", Rules.Duration(90061));
        }

        [Fact]
        public void CapsParseByAliasClampAndKeepTheDefault()
        {
            // farmer sets Farming to 50. The later miner:150 overrides Mining:5 and is clamped to
            // 100, and -3 is clamped to 0. Sailing without a number, ":7", the unknown tailor and
            // the non-numeric x are skipped, so those professions keep the default of 20.
            Dictionary<string, int> caps = Rules.ParseCaps("farmer:50; Mining:5,miner:150,Cooking:-3,Sailing,:7,tailor:9,Fishing:x", 20);
            // Every profession gets an entry, not just the ones named in the text.
            Assert.Equal(12, caps.Count);
            Assert.Equal(50, caps["Farming"]);
            Assert.Equal(100, caps["Mining"]);
            Assert.Equal(0, caps["Cooking"]);
            Assert.Equal(20, caps["Sailing"]);
            Assert.Equal(20, caps["Fishing"]);
            // DefaultCaps puts Sailing at 10.
            Assert.Equal(10, Rules.ParseCaps(Rules.DefaultCaps, 20)["Sailing"]);
            // CapsToString writes Name:cap pairs in name order, separated by commas.
            Assert.StartsWith("Blacksmithing:20,Building:20,Cooking:0,", Rules.CapsToString(caps));
        }

        // The server's records file and the state packet the client reads.
        [Fact]
        public void RecordsAndStateSurviveTheirText()
        {
            Dictionary<string, Rules.Record> recs = new Dictionary<string, Rules.Record>();
            // Save drops the "|" and the newline from the name and writes the choices in name
            // order.
            Rules.Record r = new Rules.Record { Host = "1.2.3.4", Name = "A|da\n", Chosen = new List<string> { "Mining", "Cooking" }, LastDrop = 77 };
            recs[Rules.Key(r.Host, r.Name)] = r;
            string text = Rules.Save(recs);
            Assert.Equal("1.2.3.4|Ada|Cooking,Mining|77\n", text);
            // The blank line, "broken line" and the line with an empty host are all skipped. The
            // last line carries the same host with ADA, so its key matches the saved record and it
            // replaces it.
            Dictionary<string, Rules.Record> back = Rules.Load(text + "\nbroken line\n|x|Mining|1\n1.2.3.4|ADA|farmer|zz\r\n");
            Assert.Single(back);
            Rules.Record b = back[Rules.Key("1.2.3.4", "ada")];
            Assert.Equal(new[] { "Farming" }, b.Chosen);
            // The unreadable "zz" gives a LastDrop of 0, and the alias farmer is read as Farming.
            Assert.Equal(0, b.LastDrop);

            // The fields are the maximum, caps, chosen, whether dropping is allowed, the next drop
            // time and now, in that order, and they must come back unchanged.
            string packed = Rules.PackState(2, "Farming:20", "Cooking,Mining", true, 6400, 1000);
            Assert.True(Rules.UnpackState(packed, out int max, out string caps, out string chosen, out bool canDrop, out long next, out long now));
            Assert.Equal((2, "Farming:20", "Cooking,Mining", true, 6400L, 1000L), (max, caps, chosen, canDrop, next, now));
            // An extra field or a non-numeric maximum makes UnpackState return false.
            Assert.False(Rules.UnpackState(packed + "|x", out max, out caps, out chosen, out canDrop, out next, out now));
            Assert.False(Rules.UnpackState("x|a|b|1|2|3", out max, out caps, out chosen, out canDrop, out next, out now));
        }
    }
}
