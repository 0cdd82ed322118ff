/*
 * Describes the rows of a set of comma-separated export files, one nested class per file, and
 * turns a list of such rows into the table that QueryExecuter.createFile writes. getFlexFile reads
 * the row class's public properties by reflection, so renaming, adding or moving a property
 * changes that file's header and column layout. cellValue flattens dictionary and list properties
 * into one JSON text cell each, and leaves every other value for createFile to format. The result
 * is a List<object> whose every entry is an object[], which is what createFile casts each row to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// The Flex export rows. Each row class is one file; its properties are the file's columns,
    /// in declaration order. getFlexFile turns a list of rows into the header-then-rows list that
    /// createFile writes.
    /// </summary>
    public class FlexObject
    {
        /// <summary>
        /// Used by the student, parent, contact and staff rows; the enum value is passed through
        /// unchanged, so Convert.ToString in createFile writes its name, M or F, and a null gender
        /// becomes an empty cell.
        /// </summary>
        public enum Genders { M, F }

        public class FlexOrganization
        {
            /// <summary>
            /// Held as a nullable type below, so a school that setOrganizationType cannot classify
            /// gives an empty type cell rather than ELEMENTARY, the enum's default.
            /// </summary>
            public enum OrganizationTypes { ELEMENTARY, MIDDLE, HIGH }
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string name { get; set; }
            public OrganizationTypes? type { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public string phoneNumber { get; set; }

            /// <summary>
            /// The SIS gives no school type, so it is guessed from the name: "elementary", then
            /// "middle", "junior" or "jr", then "high" (any case). Other names leave type empty.
            /// </summary>
            public void setOrganizationType(string schoolName)
            {
                // A null schoolName throws NullReferenceException here. A name that matches none
                // of the words leaves type as it was, so a value set earlier is kept.
                string n = schoolName.ToLower();
                // The order of the checks decides mixed names: "Lincoln Jr High" contains "jr" and
                // is typed MIDDLE before "high" is looked at. Contains matches inside words too,
                // so any name holding the letters "jr" counts as MIDDLE.
                if (n.Contains("elementary")) type = OrganizationTypes.ELEMENTARY;
                else if (n.Contains("middle") || n.Contains("junior") || n.Contains("jr")) type = OrganizationTypes.MIDDLE;
                else if (n.Contains("high")) type = OrganizationTypes.HIGH;
            }
        }

        public class FlexStudent
        {
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string studentid { get; set; }
            public string studentinternalID { get; set; }
            public string webLoginID { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public Genders? gender { get; set; }
            /// <summary>
            /// Dates reach createFile as DateTime values and are written by Convert.ToString, so
            /// their text follows the current culture's date and time format.
            /// </summary>
            public DateTime? birthDate { get; set; }
            public string gradeLevel { get; set; }
            public string gradYear { get; set; }
            public string preferredLanguage1ID { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            /// <summary>
            /// Initialised to an empty dictionary so the column is never null by default; an empty
            /// one is written as {} and not as an empty cell.
            /// </summary>
            public Dictionary<string, List<string>> phoneNumbers { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> emailAddresses { get; set; } = new Dictionary<string, List<string>>();
            /// <summary>
            /// Written as a single JSON object cell, for example {"a":"b"}, rather than as one
            /// column per key, so every row of the file keeps the same columns.
            /// </summary>
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Carries studentid and studentinternalID beside parentid, so each row pairs a parent with
        /// one student.
        /// </summary>
        public class FlexParent
        {
            public string organizationid { get; set; }
            public string studentid { get; set; }
            public string studentinternalID { get; set; }
            public string parentid { get; set; }
            public string roleid { get; set; }
            public string webLoginID { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public Genders? gender { get; set; }
            public DateTime? birthDate { get; set; }
            public string preferredLanguage1ID { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public Dictionary<string, List<string>> phoneNumbers { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> emailAddresses { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        public class FlexContact
        {
            public string organizationid { get; set; }
            public string studentid { get; set; }
            public string studentinternalID { get; set; }
            public string parentid { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public Genders? gender { get; set; }
            public DateTime? birthDate { get; set; }
            public string preferredLanguage1ID { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public Dictionary<string, List<string>> phoneNumbers { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> emailAddresses { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// directoryPhoneNumber and directoryEmailAddress are plain text columns, unlike the
        /// phoneNumbers and emailAddresses dictionaries after them, which each become one JSON
        /// cell.
        /// </summary>
        public class FlexStaff
        {
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string teacherid { get; set; }
            public string teacherinternalID { get; set; }
            public string roleid { get; set; }
            public string title { get; set; }
            public string webLoginID { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public Genders? gender { get; set; }
            public DateTime? birthDate { get; set; }
            public string preferredLanguage1ID { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public string directoryPhoneNumber { get; set; }
            public string directoryEmailAddress { get; set; }
            public Dictionary<string, List<string>> phoneNumbers { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> emailAddresses { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// extras is declared last, so its JSON cell is the last column of the course file.
        /// </summary>
        public class FlexCourse
        {
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string courseid { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string credits { get; set; }
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Has no dictionary properties, so each section row is nine plain cells in the order
        /// declared.
        /// </summary>
        public class FlexSection
        {
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string courseid { get; set; }
            public string sectionid { get; set; }
            public string period { get; set; }
            public string number { get; set; }
            public string teacherid { get; set; }
            public string teacherinternalID { get; set; }
            public string room { get; set; }
        }

        public class FlexSchedule
        {
            public string organizationid { get; set; }
            public string organizationinternalID { get; set; }
            public string studentinternalID { get; set; }
            public string sectionid { get; set; }
            public string sectioninternalID { get; set; }
            /// <summary>
            /// A null date gives an empty cell; set dates are written in the current culture's
            /// format as described for the student row.
            /// </summary>
            public DateTime? startDate { get; set; }
            public DateTime? endDate { get; set; }
        }

        public class FlexTerm
        {
            public string organizationid { get; set; }
            public string termid { get; set; }
            public string name { get; set; }
            public DateTime? startDate { get; set; }
            public DateTime? endDate { get; set; }
        }

        public class FlexAssignment
        {
            public string organizationid { get; set; }
            public string assignmentid { get; set; }
            public string description { get; set; }
            public string type { get; set; }
            public string sectionid { get; set; }
            public string sectioninternalID { get; set; }
            public DateTime? assignedDate { get; set; }
            public DateTime? dueDate { get; set; }
            /// <summary>
            /// possible and weight are strings, so they are written exactly as set, with no number
            /// formatting applied.
            /// </summary>
            public string possible { get; set; }
            public string weight { get; set; }
        }

        public class FlexAssignmentScore
        {
            public string organizationid { get; set; }
            public string assignmentid { get; set; }
            public string sectionid { get; set; }
            public string studentid { get; set; }
            public string studentinternalID { get; set; }
            public string grade { get; set; }
            public string points { get; set; }
        }

        public class FlexAttendanceCode
        {
            public string organizationid { get; set; }
            public string category { get; set; }
            public string description { get; set; }
        }

        public class FlexAttendance
        {
            public string organizationid { get; set; }
            public string studentid { get; set; }
            public string studentinternalID { get; set; }
            public string sectionid { get; set; }
            public DateTime? date { get; set; }
            public string category { get; set; }
            public string description { get; set; }
            /// <summary>
            /// As on the other rows, an unset extras is still written as {}.
            /// </summary>
            public Dictionary<string, string> extras { get; set; } = new Dictionary<string, string>();
        }

        public class FlexGrade
        {
            public string organizationid { get; set; }
            public string studentinternalID { get; set; }
            public string sectionid { get; set; }
            public string percent { get; set; }
            public string overallGrade { get; set; }
            public string termid { get; set; }
            public string comments { get; set; }
        }

        public class FlexGroups
        {
            public string organizationid { get; set; }
            public string accountid { get; set; }
            public string accounttype { get; set; }
            public string groupdefinitionid { get; set; }
        }

        public class FlexBusRoute
        {
            public string organizationid { get; set; }
            public string studentid { get; set; }
            public string busid { get; set; }
            public string routeType { get; set; }
            public string routeDescription { get; set; }
            public string dropOffTime { get; set; }
            public string address1 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
        }

        /// <summary>
        /// Returns the header row (the row type's property names, in declaration order) and then
        /// one row of values per item. The row type is the items' own type, because some callers
        /// pass a List&lt;object&gt;; an empty list uses T. Dictionary and list values are written
        /// as JSON text, and a null value as "".
        /// </summary>
        public static List<object> getFlexFile<T>(List<T> items)
        {
            // With a List<object>, T is object, which has no public properties, so the header
            // would be empty; the first item's runtime type gives the real columns. Every item
            // must be of that same type, since GetValue on another type throws, and a null first
            // item throws here. An empty List<object> gives a single empty header row.
            Type rowType = items.Count > 0 ? items[0].GetType() : typeof(T);
            // The same array serves the header and every data row, which keeps the names and the
            // values in matching positions.
            var properties = rowType.GetProperties();
            // The header is stored as an object[] of names so that createFile can cast every row,
            // header included, to object[].
            var rows = new List<object> { properties.Select(p => (object)p.Name).ToArray() };
            foreach (T item in items)
                rows.Add(properties.Select(p => cellValue(p.GetValue(item))).ToArray());
            return rows;
        }

        private static object cellValue(object value)
        {
            // A null property becomes an empty cell.
            if (value == null) return "";
            // string is excluded because it is itself an IEnumerable of chars and would otherwise
            // be serialised as a quoted JSON string. The JSON text holds commas and quotes, so
            // createFile's csvField wraps it in quotes and doubles the inner ones: {"home":["a"]}
            // is written as "{""home"":[""a""]}".
            if (value is IEnumerable && !(value is string)) return JsonConvert.SerializeObject(value);
            // Enums, dates and strings are returned unchanged, and createFile turns them into
            // text.
            return value;
        }
    }
}
