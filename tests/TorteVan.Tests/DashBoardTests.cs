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
            int Total(string id) => int.Parse(Regex.Match(html, $"id=\"{id}\">(\\d+)<").Groups[1].Value);
            var charts = Regex.Matches(html, @"getElementById\('chart\d'\), (.*)\);")
                .Select(m => JsonDocument.Parse(m.Groups[1].Value).RootElement).ToList();
            return (Total("TotalStudents"), Total("TotalClassCount"), charts);
        }

        private static int Data(JsonElement chart, int i)
            => chart.GetProperty("data").GetProperty("datasets")[0].GetProperty("data")[i].GetInt32();

        [Fact]
        public async Task TotalsAndChartsFollowANewRegistration()
        {
            var app = new App();
            var before = await Read(app);
            Assert.Equal(6, before.Charts.Count);

            var classes = JsonDocument.Parse(await app.PostText("/Base/Data/GetClass", ("pageSize", 100))).RootElement.GetProperty("rows");
            var theory = classes.EnumerateArray().First(c => c.GetProperty("Type").GetString() == "Theory").GetProperty("ClassID").GetInt32();
            await StudentTests.Register(app, "D" + App.Unique(), theory);

            var after = await Read(app);
            Assert.Equal(before.Students + 1, after.Students);
            Assert.Equal(classes.GetArrayLength(), after.Classes);
            // Theory registrations, in all and this month, each count one more.
            Assert.Equal(Data(before.Charts[0], 0) + 1, Data(after.Charts[0], 0));
            Assert.Equal(Data(before.Charts[4], 0) + 1, Data(after.Charts[4], 0));
            Assert.Equal(Data(before.Charts[0], 1), Data(after.Charts[0], 1));
        }
    }
}
