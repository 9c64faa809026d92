/*
 * Serves paged, sorted and filtered JSON lists of roles, employees, subjects, lecturers, classes
 * and halls from the entity context. Each public action narrows its query by an optional filter
 * text and a list of excluded IDs. It then picks a default sort and a map from client column names
 * to sort expressions, and passes the query to GetDataPaginated inside its own using block.
 * GetDataPaginated counts, orders, skips and takes on the database, runs the action's projection
 * over the loaded entities in memory, and returns totalRecords, sortBy, inReverse and rows as
 * JSON. Every action applies the same page checks that the helper then applies again against its
 * own count.
 */
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;
using System.Web;
using System.Web.Mvc;

namespace TorteVan.Areas.Base.Controllers
{
    public class DataController : Controller
    {
        /// <summary>
        /// Shared paging core: it counts the query, orders it by an expression looked up in
        /// lstSortColMap, cuts one page, loads it, and projects each row with selFunc or returns
        /// the entities themselves. It then wraps everything in an anonymous object for Json. It
        /// must be called while the query's context is still open, which each action does by
        /// calling it inside its using block.
        /// </summary>
        private ActionResult GetDataPaginated<T>(
             IQueryable<T> qry,
             string sortBy=null,
             bool inReverse=false ,
             int startIndex=0,
             int pageSize=5, 
             Dictionary<string,string> lstSortColMap=null,
             Func<T, object> selFunc = null)
        {
            // The count is taken before ordering and paging, so totalRecords is the full filtered
            // total the client pages through, not the size of this page.
            int totalRecords = qry.Count();

            //this is pagination options
            if (pageSize<=0)
            {
                // A zero or negative page size switches to pages of 10 from the start; for
                // example, pageSize -1 with startIndex 30 becomes pageSize 10 with startIndex 0.
                pageSize = 10;
                startIndex = 0;
            }
            // An offset past the end falls back to the first page: with 12 records, startIndex 15
            // becomes 0, while startIndex 12 stays as it is and yields an empty page.
            if (startIndex > totalRecords)
            {
                startIndex = 0;
            }

            var sortColMap = lstSortColMap ?? new Dictionary<string, string>();
            // The sort lookup runs in three steps. First an exact key match ("Role_Name" gives
            // "Name"), then a value matched ignoring case ("nicno" gives "NICNo"), then the first
            // value the map yields, so an unknown sortBy still sorts instead of failing. Only map
            // values reach OrderBy, never the raw sortBy text.
            var sortExpression = sortColMap.Where(x => x.Key == sortBy).Select(x => x.Value).FirstOrDefault()
                ?? sortColMap.Values.FirstOrDefault(v => string.Equals(v, sortBy, StringComparison.OrdinalIgnoreCase))
                ?? sortColMap.Values.FirstOrDefault();
            // With the maps the actions pass, null only arises when the map is empty, since a
            // non-empty map always supplies a value in the last step.
            if (sortExpression == null)
            {
                throw new ArgumentException("Unknown sort column.", nameof(sortBy));
            }

            // The parentheses keep a compound expression, such as the class lecturer name
            // concatenation, whole, so DESC applies to the joined text rather than to its last
            // term.
            qry = qry.OrderBy("(" + sortExpression + ")" + (inReverse ? " DESC" : "")).Skip(startIndex);
            if (pageSize > 0)
            {
                qry = qry.Take(pageSize);
            }

            // ToList runs the query on the database; the projection below then runs on the loaded
            // entities in memory, which lets selectors call ToEnumChar and join strings.
            var lstEntities = qry.ToList();


            var rList = lstEntities
                .Select(selFunc ?? (x => (object)x))
                .ToList();
           
            // sortBy is echoed as the client sent it, or as the action's default, not as the
            // resolved sort expression.
            var res = new
            {
                totalRecords,
                sortBy,
                inReverse,
                rows = rList
            };


            return Json(res);

        }


        /// <summary>
        /// Lists roles; by default the filter matches role names ignoring case, and sortBy takes
        /// Role_ID or Role_Name.
        /// </summary>
        public ActionResult GetUserRoles(
            string filter=null,
            String sortBy=null,
            bool inReverse=false,
            int startIndex=0,
            int pageSize=5,
            bool searchForKey=false,
            List<int> idsToExcluede=null
            )
        {


            using (var dbAccess = new dbTorteVanEntities())
            {

                var roles = dbAccess.Roles.AsQueryable();

                if (!filter.IsBlank())
                {
                    // With searchForKey the filter is matched against the digits of the ID, so
                    // "12" also matches 112 and 120; the filter travels as parameter @0 instead of
                    // being written into the expression.
                    roles = roles.Where(searchForKey ? "RoleID.ToString().Contains(@0)" : "Name.ToLower().Contains(@0)", filter.ToLower());
                }

                //here we exlude some records
                if (idsToExcluede != null)
                {
                    // Each excluded ID adds one more != condition, so a repeated ID only adds a
                    // redundant clause.
                    foreach (int i in idsToExcluede)
                    {
                        roles = roles.Where("RoleID != @0", i);
                    }

                }

                // These count and page checks mirror the helper's own, which recounts the same
                // filtered query.
                int totalRecords = roles.Count();

             
                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                // The default Name is not a map key; the helper resolves it through its
                // case-insensitive value match.
                if (sortBy.IsBlank())
                {
                    sortBy = nameof(Role.Name);
                }

                // Keys are the column names the client sends; values are the member paths handed
                // to OrderBy.
                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "Role_ID", nameof(Role.RoleID) },
                    { "Role_Name", nameof(Role.Name) }
                   
                };

                // Only RoleID and Name go into each row.
                return GetDataPaginated(roles, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.RoleID,
                    x.Name
                });

             
            }

        }

        /// <summary>
        /// Lists employees, sorted by FirstName unless sortBy names another mapped column.
        /// </summary>
        public ActionResult GetEmployee(
            string filter = null,
            String sortBy = null,
            bool inReverse = false,
            int startIndex = 0,
            int pageSize = 5,
            bool searchForKey = false,
            List<int> idsToExcluede = null
            )
        {


            using (var dbAccess = new dbTorteVanEntities())
            {

                var personnel = dbAccess.Employees.AsQueryable();

                if (!filter.IsBlank())
                { //we are going to filter according to nameOfPerson
                    // Initials, FirstName, LastName and NICNo are joined without separators, so a
                    // match can span two fields: FirstName "Ann" and LastName "Lee" give "annlee",
                    // which "nle" matches.
                    personnel = personnel.Where(searchForKey ? "EmployeeID.ToString().Contains(@0)" : "(Initials+FirstName+LastName+NICNo).ToLower().Contains(@0)", filter.ToLower());
                }
                
                //here we exlude some records
                if (idsToExcluede != null)
                {
                    foreach (int i in idsToExcluede)
                    {
                        personnel = personnel.Where("EmployeeID != @0", i);
                    }

                }

                int totalRecords = personnel.Count();

                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                if (sortBy.IsBlank())
                {
                    sortBy = nameof(Employee.FirstName);
                }

                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "Employee", nameof(Employee.EmployeeID) },
                    { "Initials", nameof(Employee.Initials) },
                    { "First_Name", nameof(Employee.FirstName) },
                    { "Last_Name", nameof(Employee.LastName) },
                    { "NIC_No", nameof(Employee.NICNo) }
                   
                };

                // Rows join initials, first and last names with spaces into NameOfPerson, in
                // memory after loading.
                return GetDataPaginated(personnel, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.EmployeeID,
                    NameOfPerson=x.Initials+" "+x.FirstName+" "+x.LastName,
                    x.NICNo
                });
            }

        }

        /// <summary>
        /// Lists subjects, filtered over Name and Category joined and sorted by Name by default.
        /// </summary>
        public ActionResult GetSubject(
            string filter = null,
            String sortBy = null,
            bool inReverse = false,
            int startIndex = 0,
            int pageSize = 5,
            bool searchForKey = false,
            List<int> idsToExcluede = null
            )
        {

            using (var dbAccess = new dbTorteVanEntities())
            {


                var subjects = dbAccess.Subjects.AsQueryable();

                if (!filter.IsBlank())
                {
                    subjects = subjects.Where(searchForKey ? "SubjectID.ToString().Contains(@0)" : "(Name+Category).ToLower().Contains(@0)", filter.ToLower());
                }

                //here we exlude some records
                if (idsToExcluede != null)
                {
                    foreach (int i in idsToExcluede)
                    {
                        subjects = subjects.Where("SubjectID != @0", i);
                    }

                }

                int totalRecords = subjects.Count();

                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                if (sortBy.IsBlank())
                {
                    sortBy = nameof(Subject.Name);
                }

                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "Subject", nameof(Subject.SubjectID) },
                    { "Subject_Name", nameof(Subject.Name) },
                    { "Subject_Category", nameof(Subject.Category) }

                };

                // Category goes out as its ToEnumChar text rather than the stored value.
                return GetDataPaginated(subjects, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.SubjectID,
                    x.Name,
                    Category=x.Category.ToEnumChar()
                });

               

            }

        }

        /// <summary>
        /// Lists lecturers, sorted by NIC number unless another mapped column is asked for.
        /// </summary>
        public ActionResult GetLecturer(
            string filter = null,
            String sortBy = null,
            bool inReverse = false,
            int startIndex = 0,
            int pageSize = 5,
            bool searchForKey = false,
            List<int> idsToExcluede = null
            )
        {


            using (var dbAccess = new dbTorteVanEntities())
            {

                var lecturers = dbAccess.Lecturers.AsQueryable();

                if (!filter.IsBlank())
                { //we are going to filter according to nameOfPerson
                    // The filter spans first and last names, NIC number and contact number joined
                    // into one string.
                    lecturers = lecturers.Where(searchForKey ? "LecturerID.ToString().Contains(@0)" : "(FirstName+LastName+NICNO+ContactNo).ToLower().Contains(@0)", filter.ToLower());
                }

                //here we exlude some records
                if (idsToExcluede != null)
                {
                    foreach (int i in idsToExcluede)
                    {
                        lecturers = lecturers.Where("LecturerID != @0", i);
                    }

                }

                int totalRecords = lecturers.Count();

                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                if (sortBy.IsBlank())
                {
                    // "NICNO" is not a map key; the helper's case-insensitive value match turns it
                    // into NICNo.
                    sortBy = "NICNO";
                }

                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "Lecturer", nameof(Common.DB.Lecturer.LecturerID) },
                    { "First_Name", nameof(Common.DB.Lecturer.FirstName) },
                    { "Last_Name", nameof(Common.DB.Lecturer.LastName) },
                    { "NIC_No", nameof(Common.DB.Lecturer.NICNo) },
                    { "Contact_No", nameof(Common.DB.Lecturer.ContactNo) }

                };

                // Rows carry the joined name under NameOfCustomer, alongside NICNo and ContactNo.
                return GetDataPaginated(lecturers, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.LecturerID,
                    NameOfCustomer=x.FirstName+" "+x.LastName,
                    x.NICNo,
                    x.ContactNo
                });
            }

        }

        /// <summary>
        /// Lists classes, optionally only those of one lecturer; the lecturer condition, the text
        /// filter and the exclusions are all combined with AND.
        /// </summary>
        public ActionResult GetClass(
            string filter = null,
            String sortBy = null,
            bool inReverse = false,
            int startIndex = 0,
            int pageSize = 5,
            bool searchForKey = false,
            List<int> idsToExcluede = null,
            int? lecturerId=null
            )
        {


            using (var dbAccess = new dbTorteVanEntities())
            {

                var classes = dbAccess.Classes.AsQueryable();

                // A null lecturerId leaves every lecturer's classes in the list.
                if (lecturerId.HasValue)
                {
                    classes = classes.Where(x=> x.LecturerID==lecturerId);
                }

                if (!filter.IsBlank())
                {
                    // The database cannot run ToEnumChar, so the category and type descriptions are
                    // matched here and passed as lists of values.
                    var categories = Enum.GetValues(typeof(Common.ClassCategory)).Cast<Common.ClassCategory>().Where(x => x.ToEnumChar().ToLower().Contains(filter.ToLower())).ToList();
                    var types = Enum.GetValues(typeof(Common.ClassType)).Cast<Common.ClassType>().Where(x => x.ToEnumChar().ToLower().Contains(filter.ToLower())).ToList();
                    // Without searchForKey, a class matches when its joined code, description,
                    // subject name and lecturer names contain the filter, or when its Category or
                    // Type is among the enum values found above. With searchForKey only the ID
                    // digits count, and @1 and @2 go unused.
                    classes = classes.Where(searchForKey ? "ClassID.ToString().Contains(@0)" : "(ClassCode+Description+Subject.Name+Lecturer.Initials+Lecturer.FirstName+Lecturer.LastName).ToLower().Contains(@0) || @1.Contains(Category) || @2.Contains(Type)", filter.ToLower(), categories, types);
                }

                //here we exlude some records
                if (idsToExcluede != null)
                {
                    foreach (int i in idsToExcluede)
                    {
                        classes = classes.Where("ClassID != @0", i);
                    }

                }

                int totalRecords = classes.Count();

                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                if (sortBy.IsBlank())
                {
                    sortBy = nameof(Class.ClassCode);
                }

                // Lecturer and Subject sort by paths through the related entities; the Lecturer
                // entry is a whole concatenation, which is why the helper wraps each expression in
                // parentheses.
                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "ClassID", nameof(Class.ClassID) },
                    { "Class_Code", nameof(Class.ClassCode) },
                    { "Lecturer", "Lecturer.Initials + \" \" + Lecturer.FirstName + \" \" + Lecturer.LastName" },
                    { "Subject", $"{nameof(Class.Subject)}.{nameof(Subject.Name)}" },
                    { "Category", nameof(Class.Category) },
                    { "Type", nameof(Class.Type) },
                    { "Description", nameof(Class.Description) }


                };

               

                // The projection reads x.Lecturer and x.Subject after loading, while the context
                // is still open, and turns Category and Type into their ToEnumChar text.
                return GetDataPaginated(classes, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.ClassID,
                    x.ClassCode,
                    NameOfLecturer=x.Lecturer.Initials+" "+x.Lecturer.FirstName+" "+x.Lecturer.LastName,
                    x.Subject.Name,
                    Category = x.Category.ToEnumChar(),
                    Type=x.Type.ToEnumChar(),
                    x.Description
                });

            }

        }

        /// <summary>
        /// Lists halls, filtered over HallName and StudentCapacity joined together and sorted by
        /// HallName by default.
        /// </summary>
        public ActionResult GetHall(
            string filter = null,
            String sortBy = null,
            bool inReverse = false,
            int startIndex = 0,
            int pageSize = 5,
            bool searchForKey = false,
            List<int> idsToExcluede = null
            )
        {


            using (var dbAccess = new dbTorteVanEntities())
            {
                var halls = dbAccess.Halls.AsQueryable();

               

                if (!filter.IsBlank())
                {
                    halls = halls.Where(searchForKey ? "HallID.ToString().Contains(@0)" : "(HallName+StudentCapacity).ToLower().Contains(@0)", filter.ToLower());
                }

                //here we exlude some records
                if (idsToExcluede != null)
                {
                    foreach (int i in idsToExcluede)
                    {
                        halls = halls.Where("HallID != @0", i);
                    }

                }

                int totalRecords = halls.Count();

                //this is pagination options
                if (pageSize <= 0)
                {
                    pageSize = 10;
                    startIndex = 0;
                }
                if (startIndex > totalRecords)
                {
                    startIndex = 0;
                }

                if (sortBy.IsBlank())
                {
                    sortBy = nameof(Hall.HallName);
                }

                var lstSortColMap = new Dictionary<string, string>()
                {
                    { "HallID", nameof(Hall.HallID) },
                    { "Hall_Name", nameof(Hall.HallName) },
                    { "Student_Capacity", nameof(Hall.StudentCapacity) }

                };



                // Each row holds HallID, HallName and StudentCapacity.
                return GetDataPaginated(halls, sortBy, inReverse, startIndex, pageSize, lstSortColMap, x => new
                {
                    x.HallID,
                    x.HallName,
                    x.StudentCapacity
                });
            }

        }


    }
}
