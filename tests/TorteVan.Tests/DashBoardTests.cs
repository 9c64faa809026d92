/*
 * Reads the dashboard page, taking the totals from elements by id and each chart's configuration
 * as JSON from its inline script call. The first test checks that one student registration through
 * StudentTests.Register moves those totals and the theory bars by exactly one. The second test
 * adds a lecturer through LecturerTests.Register under a first name already on the lecturer chart.
 * It then checks that the lecturer chart gains only a zero bar for that name. Each test uses its
 * own App, but all of them share the running server's data.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace TorteVan.Tests
{
    public class DashBoardTests
    {
        private static async Task<(int Students, int Classes, List<JsonElement> Charts)> Read(App app)
        {
            var html = await app.Page("/Base/DashBoard/Home");
            // Takes the digits directly after the element's opening tag. If the id is missing the
            // group is empty and int.Parse throws.
            int Total(string id) => int.Parse(Regex.Match(html, $"id=\"{id}\">(\\d+)<").Groups[1].Value);
            // Because . does not match a newline, the greedy group runs to the last ");" on that
            // line. JsonDocument.Parse then needs the chart argument to be strict JSON.
            var charts = Regex.Matches(html, @"getElementById\('chart\d'\), (.*)\);")
                .Select(m => JsonDocument.Parse(m.Groups[1].Value).RootElement).ToList();
            // The charts keep their page order, which the fixed indices 0, 3 and 4 below depend
            // on.
            return (Total("TotalStudents"), Total("TotalClassCount"), charts);
        }

        /// <summary>
        /// Reads the i-th number of the chart's first dataset.
        /// </summary>
        private static int Data(JsonElement chart, int i)
            => chart.GetProperty("data").GetProperty("datasets")[0].GetProperty("data")[i].GetInt32();

        [Fact]
        public async Task TotalsAndChartsFollowANewRegistration()
        {
            var app = new App();
            var before = await Read(app);
            Assert.Equal(6, before.Charts.Count);

            // A page size of 100 aims to fetch every class in one page, so the row count can stand
            // for the class total checked below.
            var classes = JsonDocument.Parse(await app.PostText("/Base/Data/GetClass", ("pageSize", 100))).RootElement.GetProperty("rows");
            // First throws if no class of type Theory exists.
            var theory = classes.EnumerateArray().First(c => c.GetProperty("Type").GetString() == "Theory").GetProperty("ClassID").GetInt32();
            await StudentTests.Register(app, "D" + App.Unique(), theory);

            var after = await Read(app);
            Assert.Equal(before.Students + 1, after.Students);
            Assert.Equal(classes.GetArrayLength(), after.Classes);
            // Theory registrations, in all and this month, each count one more.
            Assert.Equal(Data(before.Charts[0], 0) + 1, Data(after.Charts[0], 0));
            Assert.Equal(Data(before.Charts[4], 0) + 1, Data(after.Charts[4], 0));
            // The second bar of the first chart must not move, so the new registration counts
            // under one class type only.
            Assert.Equal(Data(before.Charts[0], 1), Data(after.Charts[0], 1));
        }

        /// <summary>The students-per-lecturer chart's bars: a lecturer's first name and its count.</summary>
        private static async Task<List<(string Name, int Count)>> LecturerBars(App app)
        {
            // The lecturer chart is the fourth chart on the page.
            var chart = (await Read(app)).Charts[3];
            return chart.GetProperty("data").GetProperty("labels").EnumerateArray().Select((l, i) => (l.GetString(), Data(chart, i))).ToList();
        }

        [Fact]
        public async Task LecturerWithAnExistingFirstNameAndNoClassesCountsNoStudents()
        {
            var app = new App();
            var cls = JsonDocument.Parse(await app.PostText("/Base/Data/GetClass")).RootElement.GetProperty("rows")[0].GetProperty("ClassID").GetInt32();
            await StudentTests.Register(app, "D" + App.Unique(), cls);
            var bars = await LecturerBars(app);
            // First throws if every bar is zero.
            var name = bars.First(b => b.Count > 0).Name;
            // For example, bars for "Ann" of [3] give an expected [0, 3]. The new lecturer adds
            // one zero bar and must leave the existing count unchanged. Sorting makes the
            // comparison independent of bar order.
            var expected = bars.Where(b => b.Name == name).Select(b => b.Count).Append(0).OrderBy(c => c).ToList();

            await LecturerTests.Register(app, name);
            Assert.Equal(expected, (await LecturerBars(app)).Where(b => b.Name == name).Select(b => b.Count).OrderBy(c => c).ToList());
        }
    }
}
