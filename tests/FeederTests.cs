/*
 * Integration tests that call FeederController actions against a local PostgreSQL database loaded
 * from network.sql and assert on the Data of the returned JsonResults. A static constructor writes
 * config.xml and loads the data once before the first test. Change-report tests rewrite the
 * changeinfo table through ChangedDevices, and the estimation test deletes and then reads files in
 * a fixed folder on drive D.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using FeederAnalysis.Controllers;
using FeederAnalysis.Models;
using Npgsql;
using Xunit;

namespace FeederAnalysis.Tests
{
    // Runs the controller's actions against the database feeder_test loaded with network.sql.
    public class FeederTests
    {
        const string ConnectionString = "Host=localhost;Database=feeder_test;Username=feeder;Password=feeder";

        /// <summary>
        /// config.xml is written beside the controller's assembly, the connection string being the
        /// text of its connection element.
        /// </summary>
        static FeederTests()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(FeederController).Assembly.CodeBase).LocalPath);
            File.WriteAllText(Path.Combine(dir, "config.xml"), "<?xml version=\"1.0\"?>\n<connection>" + ConnectionString + "</connection>");
            // network.sql is read from that same folder, so it must be copied to the build output.
            Execute(File.ReadAllText(Path.Combine(dir, "network.sql")));
        }

        static void Execute(string sql, params object[] args)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                var cmd = new NpgsqlCommand(sql, connection);
                // Parameters are named p0, p1 and so on, as in FeederProcess.GetRecords.
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i]);
                cmd.ExecuteNonQuery();
            }
        }

        // rows of changeinfo: feedname, equipname, pointname, remark, almlevel
        static List<ChangedDevice> ChangedDevices(params string[][] rows)
        {
            // Clears earlier reports, so each test sees only its own rows.
            Execute("truncate changeinfo");
            foreach (string[] row in rows)
                Execute("insert into changeinfo values (@p0, @p1, @p2, @p3, @p4)", row);
            return (List<ChangedDevice>)((JsonResult)new FeederController().GetChangedDeviceList()).Data;
        }

        static int[] Ufids(IEnumerable<Device2> list)
        {
            return list.Select(d => d.ufid).ToArray();
        }

        static PackedDevice TopoByUFID(int start, string ends, int dir, string category = null, string attribute = null)
        {
            // Always searches feeder X; ends is a semicolon-separated string such as "108;".
            return (PackedDevice)((JsonResult)new FeederController().TopoByUFID(start, ends, dir, "X", category, attribute)).Data;
        }

        [Fact]
        public void TopoByFeederTracesFromTheBreakerToTheOpenTie()
        {
            var list = (List<Device2>)((JsonResult)new FeederController().TopoByFeeder("X")).Data;

            Assert.Equal(100, list[0].ufid);
            // children holds positions in the same list, so they are mapped back to ufids.
            Assert.Equal(new[] { 101, 502 }, list[0].children.Select(i => list[i].ufid).OrderBy(u => u));
            Assert.Equal(new[] { 100, 101, 102, 103, 104, 105, 106, 107, 108, 300, 501, 502 }, Ufids(list).OrderBy(u => u));
            Assert.Equal("P1", list.Single(d => d.ufid == 102).tpclid);
            Assert.Equal("T106", list.Single(d => d.ufid == 106).tpclid);
            Assert.Equal(1, list.Single(d => d.ufid == 103).cabtype);
            Assert.Equal(0, list.Single(d => d.ufid == 105).cabtype);
        }

        [Fact]
        public void TopoByUFIDSearchesDownAroundAndAbove()
        {
            // 108 is an end: it is listed, but nothing past it is.
            Assert.Equal(new[] { 104, 105, 106, 107, 108 }, Ufids(TopoByUFID(104, "108;", 1).dv_list).OrderBy(u => u));

            // dir 0 searches both ways from 105 and stops upstream at end 102.
            PackedDevice section = TopoByUFID(105, "102;", 0, "switch", "cabtype");
            Assert.Equal(new[] { 102, 103, 104, 105, 106, 107, 108, 300 }, Ufids(section.dv_list).OrderBy(u => u));
            // The end device 102 comes first, not the start 105.
            Assert.Equal(102, section.dv_list[0].ufid);
            // Each row reads value:count: one switch with cabtype 0, two with cabtype 1.
            Assert.Equal(new[] { "0:1", "1:2" }, section.statistics.Select(r => r.values[0] + ":" + r.values[1]));

            // The upward walk stops after adding end 102; without ends it climbs to 100.
            Assert.Equal(new[] { 102, 103, 104, 105 }, Ufids(TopoByUFID(105, "102;", 2).dv_list).OrderBy(u => u));
            Assert.Equal(new[] { 100, 101, 102, 103, 104, 105 }, Ufids(TopoByUFID(105, null, 2).dv_list).OrderBy(u => u));
        }

        [Fact]
        public void FeederCodeFromIDsGivesTheDevicesFeeder()
        {
            // 114 is the SWITCH code; an unknown ufid yields an empty string.
            Assert.Equal("X", ((JsonResult)new FeederController().FeederCodeFromIDs(114, 300)).Data);
            Assert.Equal("", ((JsonResult)new FeederController().FeederCodeFromIDs(114, 999)).Data);
        }

        [Fact]
        public void GetEstimationResultFlagsRowsWithAnFtu()
        {
            var records = (List<Models.Record>)((JsonResult)new FeederController().GetEstimationResult()).Data;

            // Column 22 should be 1 for P2 and 0 for P3.
            Assert.Equal(new object[] { "P2:1", "P3:0" }, records.Select(r => r.values[2] + ":" + r.values[22]));
        }

        static string Estimate(string feeder_code)
        {
            // Files go first because Directory.Delete without the recursive flag removes only an
            // empty folder; the assertions then read only output of this run.
            foreach (string file in new[] { @"D:\SE\SE.txt", @"D:\SE\RT_Data.txt" })
                File.Delete(file);
            if (Directory.Exists(@"D:\SE\"))
                Directory.Delete(@"D:\SE\");

            new FeederController().FeederEstimation(feeder_code);
            return File.ReadAllText(@"D:\SE\SE.txt");
        }

        [Fact]
        public void FeederEstimationWritesTheScriptAndTheMeasurements()
        {
            string se = Estimate("X");
            Assert.Contains("Voltagebases=[11.4]\r\nbasekv=11.4 pu=1.009 phases=3 bus1=X", se);
            Assert.Contains("New Line.X-1 Phases=3 Bus1=X-1.1.2.3 Bus2=P1-1.1.2.3 r0=0.2982 x0=0.2973 r1=0.1927 x1=0.0959\r\n", se);
            Assert.Contains("New Line.P2-2-1 Phases=3 Bus1=P2-2.1.2.3 Bus2=P3-3.1.2.3 r0=0.1289 x0=0.3632 r1=0.0468 x1=0.124\r\n", se);
            // RT_Data.txt ends with a bare \n after the last \r\n.
            Assert.Equal("X,1.009,1.009,1.009,100,110,120\r\nP1-1,1,0.99,1.01,100,110,120\r\nP2-2,0.98,1,0.97,60,70,80\r\n\n",
                File.ReadAllText(@"D:\SE\RT_Data.txt"));

            // each phase of the line transformer between Y's FTUs 202 and 207 carries its share of the load
            se = Estimate("Y");
            // The two single-phase loads must be the last lines before calcv, with a blank line
            // between.
            Assert.Contains("\r\nNew Load.T206-5.1 Bus1=T206-5.1 Phases=1 kW=710.83 kvar=0 Vminpu=0.7 Vmaxpu=1.3\r\n" +
                "New Load.T206-5.2 Bus1=T206-5.2 Phases=1 kW=473.89 kvar=0 Vminpu=0.7 Vmaxpu=1.3\r\n\r\ncalcv", se);
        }

        [Fact]
        public void ChangedDevicesPastATrippedSwitchAreTransferredThroughTheTie()
        {
            // AS-X reported off and the tie reported on.
            var list = ChangedDevices(new[] { "X", "AS-X", "LBS開關狀態", "OFF", "" }, new[] { "Y", "TIE", "LBS開關狀態", "ON", "" });

            Assert.Equal(new[] { 104, 105, 106, 107, 108, 300 }, list.Select(c => c.ufid).OrderBy(u => u));
            Assert.All(list, c => Assert.Equal("#00ff00", c.clr));
            Assert.All(list, c => Assert.InRange(c.dir, 0, 1));
        }

        [Fact]
        public void ChangedDevicesOfFeedersInParallelAreShortTransfer()
        {
            // The tie closed while nothing is out of supply joins the feeders in parallel; 100 is
            // not among the devices.
            var list = ChangedDevices(new[] { "Y", "TIE", "LBS開關狀態", "ON", "" });

            Assert.Equal(new[] { 101, 102, 103, 104, 105, 106, 107, 108, 300 }, list.Select(c => c.ufid).OrderBy(u => u));
            Assert.All(list, c => Assert.Equal(-2, c.dir));
        }

        [Fact]
        public void ChangedDevicesOfAFeederReportedOffAreOutOfSupply()
        {
            // X is a feeder code, so this row reports the whole feeder off.
            var list = ChangedDevices(new[] { "X", "X", "GS", "OFF", "" });

            Assert.Equal(new[] { 100, 101, 102, 103, 104, 105, 106, 107, 108, 300 }, list.Select(c => c.ufid).OrderBy(u => u));
            Assert.All(list, c => Assert.Equal(99, c.dir));
        }

        [Fact]
        public void ChangedDevicesOfAFaultSectionRunFromTheAL2SwitchToTheNextManualSwitch()
        {
            // Fault-section rows carry an alarm level in their last column.
            var list = ChangedDevices(new[] { "X", "AS-1", "故障區間", "", "AL1" }, new[] { "X", "AS-X", "故障區間", "", "AL2" });

            Assert.Equal(new[] { 104, 105, 106, 107, 108 }, list.Select(c => c.ufid).OrderBy(u => u));
            Assert.All(list, c => Assert.Equal(-1, c.dir));
        }
    }
}
