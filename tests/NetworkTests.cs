using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace CyveNix.Tests
{
    // A dedicated server and its clients, each a host process on loopback.
    public class NetworkTests
    {

        // A dedicated server with these settings and admin list, listening.
        static HostRun Server(string settings = "", string admins = "")
        {
            HostRun s = new HostRun().Settings(settings);
            File.WriteAllText(Path.Combine(s.Root, "adminlist.txt"), admins);
            s.Start("-server").WaitFor("listening on");
            return s;
        }

        // A client whose host id is host-NAME; let in, it has the server's state.
        static HostRun Client(HostRun server, string name, params string[] more)
        {
            List<string> args = new List<string> { "-connect", "127.0.0.1:" + server.Port, "-name", name, "-id", "host-" + name };
            args.AddRange(more);
            HostRun c = new HostRun().Start(args.ToArray());
            if (more.Length == 0) c.WaitFor("Game: " + name + " spawned");
            return c;
        }

        static bool Until(Func<bool> done, Action each = null)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (done()) return true;
                each?.Invoke();
            }
            return done();
        }

        // Job 4: this version is let in; a player without the plugin and one with another version
        // are refused, and the other version's error text names the server's.
        [Fact]
        public void JoinCheckLetsThisVersionInAndRefusesOthers()
        {
            using (HostRun server = Server())
            using (HostRun ada = Client(server, "Ada"))
            using (HostRun bare = new HostRun())
            using (HostRun old = new HostRun())
            {
                string plugins = Path.Combine(Path.GetDirectoryName(HostRun.HostDll()), "plugins");
                string none = Path.Combine(bare.Root, "none"), other = Path.Combine(old.Root, "other");
                Directory.CreateDirectory(none);
                Directory.CreateDirectory(other);
                // The same plugin stamped 0.9.19 (the version string is stored once, as UTF-8).
                byte[] dll = File.ReadAllBytes(Path.Combine(plugins, "CyveNix.dll"));
                string text = System.Text.Encoding.Latin1.GetString(dll);
                Assert.Equal(2, text.Split("0.9.20").Length);
                File.WriteAllBytes(Path.Combine(other, "CyveNix.dll"), System.Text.Encoding.Latin1.GetBytes(text.Replace("0.9.20", "0.9.19")));
                bare.Start("-connect", "127.0.0.1:" + server.Port, "-name", "Bare", "-id", "host-Bare", "-plugins", none);
                old.Start("-connect", "127.0.0.1:" + server.Port, "-name", "Old", "-id", "host-Old", "-plugins", other);
                Assert.Contains("Connection failed", bare.WaitFor("Connection failed"));
                Assert.Contains("CyveNix: the server runs 0.9.20, you have 0.9.19.", old.WaitFor("you have 0.9.19"));
                server.WaitFor("host-Old does not run");
                string log = server.Output;
                Assert.Contains("ZNet: Ada (host-Ada) joined", log);
                Assert.Contains("join refused: host-Bare does not run CyveNix 0.9.20.", log);
                Assert.Contains("join refused: host-Old does not run CyveNix 0.9.20.", log);
                Assert.DoesNotContain("spawned", bare.Output + old.Output);
            }
        }

        // Job 2 from a client: the server keeps the record under the client's host and name, with
        // its maximum, caps and drop cooldown; the client shows the server's answers.
        [Fact]
        public void ClientProfessionsAreTheServers()
        {
            using (HostRun server = Server("[Professions]\nMaxProfessions = 1\nCaps = Farming:7,Mining:9\nDropCooldownHours = 1\n"))
            using (HostRun ada = Client(server, "Ada"))
            {
                ada.Type("wait 10", "/professions add farming", "wait 10", "/professions add mining", "wait 10", "raiseskill Mining 100",
                    "/professions drop farming", "wait 10", "/professions add farming", "wait 10", "/professions drop farming", "wait 10", "/professions");
                string o = ada.Quit();
                Assert.Contains("Professions: 1 of 1 - Farming", o);
                Assert.Contains("professions: You already have 1 professions (Farming).", o);
                Assert.Contains("Mining level 9", o);
                Assert.Contains("Mining 9 (cap 9)", o);
                Assert.Contains("professions: You can drop a profession again in", o);
                Assert.Contains("Next drop in", o);
                Assert.Contains("host-Ada|Ada|Farming|", server.File("BepInEx/config/fentetor.draravo.professions.records.txt"));
            }
        }

        // Job 5: synced settings take the server's values on the client, and a client's own edit of
        // its file is put back; a client-only setting stays the client's.
        [Fact]
        public void ConfigLockHoldsTheServersValues()
        {
            using (HostRun server = Server("[Recycle N Reclaim]\nMaxDistanceFromCentre = 1234\n[Professions]\nUiScale = 2\n"))
            using (HostRun ada = Client(server, "Ada"))
            {
                string path = Path.Combine(ada.Root, HostRun.Cfg);
                Func<string> cfg = () => { try { return File.ReadAllText(path); } catch (IOException) { return ""; } };
                Assert.True(Until(() => cfg().Contains("MaxDistanceFromCentre = 1234")), ada.Output);
                Assert.Contains("UiScale = 1", cfg());
                File.WriteAllText(path, cfg().Replace("MaxDistanceFromCentre = 1234", "MaxDistanceFromCentre = 999"));
                Assert.True(Until(() => cfg().Contains("MaxDistanceFromCentre = 1234")), ada.Output);
            }
        }

        // Job 6: a client's window names who holds a profession, from the server's roster: another
        // player online with a level, a recorded one offline.
        [Fact]
        public void HoldersLineShowsTheServersRoster()
        {
            using (HostRun server = new HostRun())
            {
                Directory.CreateDirectory(Path.Combine(server.Root, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(server.Root, "BepInEx/config/fentetor.draravo.professions.records.txt"), "host-Zed|Zed|Farming|0\n");
                server.Start("-server").WaitFor("listening on");
                using (HostRun ada = Client(server, "Ada"))
                using (HostRun bo = Client(server, "Bo"))
                {
                    ada.Type("wait 10", "/professions add farming");
                    ada.WaitFor("Professions: 1 of 2 - Farming");
                    bo.Type("wait 10", "inventory", "wait 2", "click Professions", "wait 2", "click Farming   0  <color=#8c857a>cap 20</color>", "wait 20", "window");
                    string held = bo.WaitFor("| Held by");
                    held = held.Substring(held.IndexOf("| Held by"));
                    Assert.Contains("Ada 0", held.Split('\n')[0]);
                    Assert.Contains("Zed (offline)", held.Split('\n')[0]);
                }
            }
        }

        static HostRun PortalBuilder(HostRun server, string name)
        {
            return Client(server, name).Type("devcommands", "give Wood 10", "give FineWood 60", "give GreydwarfEye 30", "give SurtlingCore 6",
                "build piece_workbench", "inventory", "wait 2", "click Professions");
        }

        // Job 23: the server counts the client's portals and sends the count and limit; the client
        // refuses one more.
        [Fact]
        public void ServerCountsPortalsAndClientRefusesOneMore()
        {
            using (HostRun server = Server("[Portals]\nCountInterval = 3\nMaxPerPlayer = 1\n"))
            using (HostRun ada = PortalBuilder(server, "Ada"))
            {
                ada.Type("build portal_wood");
                Assert.True(Until(() => ada.Output.Contains("Portals: 1 of 1 - (no tag)"), () => ada.Type("window")), ada.Output);
                ada.Type("build portal_wood");
                Assert.Contains("You already own 1 portal ((no tag)). The limit is 1", ada.WaitFor("You already own"));
                Assert.Equal(2, ada.Output.Split("Placed Portal").Length);
            }
        }

        // Admins on the server's list: no portal limit (AdminsExempt) and every profession
        // (AdminBypass); a player off the list keeps both limits.
        [Fact]
        public void AdminsOnTheListAreExempt()
        {
            using (HostRun server = Server("[Professions]\nAdminBypass = true\n[Portals]\nCountInterval = 3\nMaxPerPlayer = 1\n", "host-Boss\n"))
            using (HostRun boss = PortalBuilder(server, "Boss"))
            using (HostRun ada = Client(server, "Ada"))
            {
                Assert.True(Until(() => boss.Output.Contains("Portals: 0 of 1 (admin: no limit)"), () => boss.Type("window")), boss.Output);
                boss.Type("build portal_wood", "build portal_wood", "/professions");
                string o = boss.WaitFor("Professions: 0 of 12");
                Assert.Equal(3, o.Split("Placed Portal").Length);
                Assert.Contains("(admin: every profession allowed)", o);
                ada.Type("/professions");
                Assert.Contains("Professions: 0 of 2", ada.WaitFor("Professions: 0 of"));
            }
        }
    }
}
