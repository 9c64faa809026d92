/*
 * Exercises the JSON /Base/Data lookups: ordinal sorting, sort-key fallback, case-insensitive
 * filtering, paging with totalRecords, and leaving ids out. Each call uses a fresh App, and
 * columns are read from the response's "rows" array.
 */
using System.Text.Json;
using Xunit;

namespace TorteVan.Tests
{
    public class LookupTests
    {
        private static async Task<JsonElement> Lookup(string name, params (string, object)[] fields)
            => JsonDocument.Parse(await new App().PostText("/Base/Data/" + name, fields)).RootElement;

        /// <summary>
        /// ToString turns numbers and strings alike into text, so every column compares as strings.
        /// </summary>
        private static List<string> Column(JsonElement res, string name)
            => res.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty(name).ToString()).ToList();

        [Fact]
        public async Task GetClassFiltersSortsAndPages()
        {
            // The sort key "Class_Code" orders the ClassCode column ascending, by ordinal
            // comparison.
            var all = await Lookup("GetClass", ("pageSize", 100), ("sortBy", "Class_Code"));
            var codes = Column(all, "ClassCode");
            Assert.Equal(codes.OrderBy(x => x, StringComparer.Ordinal), codes);
            // The count equals totalRecords only while every class fits in the page of 100.
            Assert.Equal(codes.Count, all.GetProperty("totalRecords").GetInt32());

            // The lecturer name sort orders by initials, first and last name together.
            var byLecturer = await Lookup("GetClass", ("pageSize", 100), ("sortBy", "Lecturer"), ("inReverse", true));
            var names = Column(byLecturer, "NameOfLecturer");
            Assert.Equal(names.OrderByDescending(x => x, StringComparer.Ordinal), names);

            // A filter on a lecturer's first name keeps only that lecturer's classes, case-insensitively.
            var first = all.GetProperty("rows")[0].GetProperty("NameOfLecturer").GetString().Split(' ')[1];
            var filtered = await Lookup("GetClass", ("pageSize", 2), ("filter", first.ToUpper()));
            Assert.All(Column(filtered, "NameOfLecturer"), n => Assert.Contains(first, n));
            // The page size caps rows at 2, while totalRecords counts every match.
            Assert.True(filtered.GetProperty("rows").GetArrayLength() <= 2);
            Assert.True(filtered.GetProperty("totalRecords").GetInt32() >= filtered.GetProperty("rows").GetArrayLength());
        }

        [Fact]
        public async Task PagingRestartsOnlyPastTheEnd()
        {
            var all = await Lookup("GetHall", ("pageSize", 100));
            var total = all.GetProperty("totalRecords").GetInt32();
            var firstPage = Column(await Lookup("GetHall", ("pageSize", 1)), "HallID");

            // startIndex is a zero-based offset, so startIndex equal to total is just past the
            // last row and gives an empty page.
            Assert.Empty(Column(await Lookup("GetHall", ("pageSize", 1), ("startIndex", total)), "HallID"));
            // One step further, paging restarts at the first page.
            Assert.Equal(firstPage, Column(await Lookup("GetHall", ("pageSize", 1), ("startIndex", total + 1)), "HallID"));
            // A page size of zero becomes a first page of ten.
            Assert.Equal(Math.Min(total, 10), (await Lookup("GetHall", ("pageSize", 0), ("startIndex", 1))).GetProperty("rows").GetArrayLength());
        }

        [Fact]
        public async Task SortKeysResolveByKeyThenValueThenFallBack()
        {
            // An unknown column falls back to the first mapped column, SubjectID.
            var ids = Column(await Lookup("GetSubject", ("pageSize", 100), ("sortBy", "Nope")), "SubjectID").Select(int.Parse).ToList();
            Assert.Equal(ids.OrderBy(x => x), ids);

            // The default "NICNO" matches the value "NICNo" ignoring case.
            var lecturers = await Lookup("GetLecturer", ("pageSize", 100));
            // The response reports the sort key it used.
            Assert.Equal("NICNO", lecturers.GetProperty("sortBy").GetString());
            var nics = Column(lecturers, "NICNo");
            Assert.Equal(nics.OrderBy(x => x, StringComparer.Ordinal), nics);
        }

        [Fact]
        public async Task ExcludedIdsAreLeftOut()
        {
            var all = Column(await Lookup("GetUserRoles", ("pageSize", 100)), "RoleID");
            // The same field is posted twice, excluding the first two role ids, so at least two
            // roles must exist.
            var rest = await Lookup("GetUserRoles", ("pageSize", 100), ("idsToExcluede", all[0]), ("idsToExcluede", all[1]));

            Assert.Equal(all.Skip(2).OrderBy(x => x), Column(rest, "RoleID").OrderBy(x => x));
            Assert.Equal(all.Count - 2, rest.GetProperty("totalRecords").GetInt32());
        }
    }
}
