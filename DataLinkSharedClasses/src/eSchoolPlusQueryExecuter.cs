/*
 * Pulls school data from an eSchoolPLUS and OneRoster REST service with OAuth-signed GET requests
 * and turns it into tables of rows, with the header row first. executeQuery answers one JSON query
 * with an in-memory page of rows. executeQueryAndCreateFile builds a whole export chosen by name
 * and hands its rows to createFile. Both work through copies of one APIRequest that holds the
 * credentials: sendRequest asks for the total count, fetches pages of 3000, and flattens every
 * list found in the deserialized RootObject. Links between endpoints go through maps built first:
 * GetOrgDict maps school and district unique ids to their short ids, and GetStudentInfo maps each
 * student under two keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// Implements the QueryExecuter operations against one service base URL. No connection is held
    /// open, because every call issues its own requests. Between calls the instance keeps only the
    /// base URL and the credential template.
    /// </summary>
    public class eSchoolPlusQueryExecuter : QueryExecuter
    {
        /// <summary>
        /// Credential template holding the consumer key and secret. Every method sends a copy made
        /// by getCopy, never this object. Its URL therefore stays unset here, and per-send state
        /// such as result cannot carry over from one export to the next.
        /// </summary>
        private APIRequest request;
        /// <summary>
        /// Base URL with no trailing slash. Endpoint paths such as "/eSchoolPLUS/School" are
        /// appended straight to it, and sendRequest reads the joined URL's path segments by
        /// position, so the shape of this value matters.
        /// </summary>
        private string url;

        /// <summary>
        /// Only stores the base URL and builds the credential template. No request is sent until a
        /// method runs.
        /// </summary>
        public eSchoolPlusQueryExecuter(string urlIn, string consumerKey, string consumerSecret)
        {
            this.url = urlIn;
            this.request = new APIRequest(consumerKey, consumerSecret);
        }

        /// <summary>
        /// Checks the URL and credentials by downloading the school list. Any exception, whether
        /// from the count request, a page, the URL shape or the parse, is swallowed and becomes the
        /// failure log line. Callers therefore learn the outcome from the log, not from a return
        /// value or a throw.
        /// </summary>
        public override void testConnection()
        {
            try
            {
                APIRequest test = request.getCopy();
                test.setURL(this.url + "/eSchoolPLUS/School");
                List<School> result = test.sendRequest().Cast<School>().ToList();
                log.writeLog("Connection is working.", false);
            }
            catch
            {
                log.writeLog("Could not connect.  Please verify your credentials are correct.", false);
            }
        }
        /// <summary>
        /// Left empty because there is nothing to open: each request is built and sent inside
        /// sendRequest and GetNumOfPages.
        /// </summary>
        public override void openConnection()
        {

        }
        /// <summary>
        /// Left empty for the same reason as openConnection: no connection outlives a request.
        /// </summary>
        public override void closeConnection()
        {

        }
        /// <summary>
        /// The query is a JSON object whose "type" key selects "Attendance" or "Assignments". A
        /// missing key throws, and any other type returns no rows. The rows, header first,
        /// come back as one page (a list of rows), as the service's live handler reads them.
        /// </summary>
        public override IEnumerable<dynamic> executeQuery(string query, bool sisCentral = false)
        {
            // The query must be a flat JSON object whose values are strings. For a missing key,
            // TryGetValue sets its out value to null. An absent studentid, organizationid or
            // sectionid therefore becomes null, which concatenates as empty text in URLs and lands
            // as null in row cells.
            var values = deserializeJson<Dictionary<string, string>>(query);
            var name = values["type"];
            string studentNum = "";
            values.TryGetValue("studentid", out studentNum);
            string orgid = "";
            values.TryGetValue("organizationid", out orgid);
            string sectionid = "";
            values.TryGetValue("sectionid", out sectionid);
            List<dynamic> returnList = new List<dynamic>();

            // One copy serves every request in this call. Each setURL replaces the previous
            // endpoint before the next sendRequest, so the order set-then-send must be kept.
            APIRequest studentRequest = this.request.getCopy();

            switch (name)
            {
                case "Attendance":
                    returnList.Add(new Object[] { "organizationid", "studentid", "date", "category", "description" });

                    // The student is looked up by the short studentId to learn the uniqueId that
                    // the attendance endpoint filters on.
                    studentRequest.setURL(url + "/eschoolplus/student/filter/studentId/" + studentNum);

                    List<Student> studentInfo = studentRequest.sendRequest().Cast<Student>().ToList();
                    string uid = "";
                    // uid ends as the uniqueId of the last student returned. With no match, uid
                    // stays empty and the attendance URL ends in "/uniqueStudentId/" with no value
                    // after it.
                    foreach (var stu in studentInfo)
                    {
                        uid = stu.uniqueId;
                    }

                    studentRequest.setURL(url + "/eSchoolPLUS/attendanceCode");
                    List<AttendanceCode> attendanceCodes = studentRequest.sendRequest().Cast<AttendanceCode>().ToList();

                    // Maps each code's uniqueId to the code. For a repeated uniqueId the first
                    // code is kept and later ones are ignored, so each attendance value resolves
                    // its code in one lookup.
                    Dictionary<string, AttendanceCode> attendanceCodeDictionary = new Dictionary<string, AttendanceCode>();

                    foreach (AttendanceCode code in attendanceCodes)
                    {
                        if (!attendanceCodeDictionary.ContainsKey(code.uniqueId))
                        {
                            attendanceCodeDictionary[code.uniqueId] = code;
                        }
                    }

                    studentRequest.setURL(url + "/eschoolplus/studentattendancebyperiod/filter/uniqueStudentId/" + uid);

                    List<StudentAttendanceByPeriod> attendanceInfo = studentRequest.sendRequest().Cast<StudentAttendanceByPeriod>().ToList();

                    this.log.writeLog("Found " + attendanceInfo.Count() + " Attendance records for " + studentNum, false);

                    // dateCheck compares each record only with the record just before it. A run of
                    // consecutive records on one date yields rows for the first of them alone.
                    // Records dated A, A, B, A give rows for the first A, for B and for the last
                    // A. A record with an empty value list still moves dateCheck to its date.
                    string dateCheck = "";
                    foreach (StudentAttendanceByPeriod att in attendanceInfo)
                    {
                        if (dateCheck == att.attendanceDate) { } else
                        {
                            dateCheck = att.attendanceDate;
                            foreach (var attendanceValue in att.AttendanceValues)
                            {
                                // A fresh, empty code for each value. A value whose code uniqueId
                                // is unknown therefore writes null category and description
                                // instead of reusing an earlier code.
                                AttendanceCode currentCode = new AttendanceCode();
                                if (attendanceCodeDictionary.ContainsKey(attendanceValue.attendanceCodeUniqueId))
                                {
                                    attendanceCodeDictionary.TryGetValue(attendanceValue.attendanceCodeUniqueId, out currentCode);
                                }

                                returnList.Add(new Object[] { orgid, studentNum, att.attendanceDate, currentCode.attendanceCode, currentCode.attendanceDescription });
                                // Because this break sits after the Add, only the first value of a
                                // record is written. Every record that passes the date check
                                // yields exactly one row when it has values and none when its list
                                // is empty.
                                if (att.AttendanceValues.Count() > 1) { break; }
                            }
                        }
                    }
                    break;
                case "Assignments":
                    returnList.Add(new Object[] { "assignmentid", "description", "type", "sectionid", "assignedDate", "dueDate", "possible", "points", "studentinternalID", "grade", "weight" });
                    studentRequest = this.request.getCopy();
                    studentRequest.setURL(url + "/OneRoster/LineItems");
                    // Line items, categories and classes are each downloaded in full, page by
                    // page. The count of line items is logged before any row is built.
                    List<LineItem> lineitems = studentRequest.sendRequest().Cast<LineItem>().ToList();
                    this.log.writeLog("Found " + lineitems.Count() + " Assignments", false);

                    studentRequest.setURL(url + "/OneRoster/categories");
                    List<Category> categoryList = studentRequest.sendRequest().Cast<Category>().ToList();

                    studentRequest.setURL(url + "/OneRoster/classes");
                    List<Class> classes = studentRequest.sendRequest().Cast<Class>().ToList();

                    Dictionary<string, Category> categoryDictionary = new Dictionary<string, Category>();
                    foreach (var category in categoryList)
                    {
                        if (!categoryDictionary.ContainsKey(category.sourcedId))
                        {
                            categoryDictionary[category.sourcedId] = category;
                        }
                    }

                    // Each line item's type column shows the title of its category. An unknown
                    // category leaves a new Category whose title is null. The sectionid column
                    // takes the class sourcedId straight from the line item.
                    foreach (LineItem line in lineitems)
                    {
                        Category currentCategory = new Category();
                        if (categoryDictionary.ContainsKey(line.category.sourcedId))
                        {
                            categoryDictionary.TryGetValue(line.category.sourcedId, out currentCategory);
                        }
                        // The values follow the header. A line item has no student, points,
                        // grade or weight, so those columns are empty.
                        returnList.Add(new Object[] { line.sourcedId, line.title, currentCategory.title, line.@class.sourcedId, line.assignDate, line.dueDate, line.resultValue.max, "", "", "", "" });


                    }
                    break;
            }

            // The row list is wrapped in an outer list. The caller receives a single element,
            // which is itself the header row followed by the data rows, each an object array.
            return new List<dynamic> { returnList };
        }

        /// <summary>
        /// Builds one named export and returns what createFile returns, or an empty string when the
        /// name matches no case. The org and student maps are downloaded before the switch for
        /// every name, so each export, Organization included, pays for those two full downloads
        /// first. The time for all of it is logged at the end, even for an unknown name.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            // Rows collect as object arrays with the header first. append is never set to true
            // here, so createFile always receives false.
            List<Object> results = new List<dynamic>();
            string outFile = "";

            Dictionary<string, string> orgDictionary = GetOrgDict();
            Dictionary<string, eSchoolPlusQueryExecuter.Student> studentDictionary = GetStudentInfo();
            bool append = false;
            var sw = new Stopwatch();
            sw.Start();
            // All switch sections share one scope, so a local declared in one case is reused by
            // later ones. org comes from Students, student from Attendance, calendar from Terms,
            // and lineitems, classesList and orgClassDictionary from Assignments. Each case
            // assigns these before reading them, but removing or renaming a declaration breaks
            // every case that borrows it.
            switch (name)
            {
                //core tables

                case "Organization":
                    APIRequest schoolRequest = this.request.getCopy();

                    schoolRequest.setURL(url + "/eSchoolPLUS/School");
                    List<School> school = schoolRequest.sendRequest().Cast<School>().ToList();

                    results.Add(new Object[] { "organizationid", "organizationinternalID", "name", "type", "address", "state", "phoneNumber" });
                    foreach (School sch in school)
                    {
                        string type;
                        // Turns the school type code into a label. For example, "MS" gives
                        // "MIDDLE", and any code other than HS, EL or MS, null included, gives
                        // "OTHER".
                        if (sch.schoolTypeCode == "HS")
                        {
                            type = "HIGH";
                        }
                        else if (sch.schoolTypeCode == "EL")
                        {
                            type = "ELEMENTARY";
                        }
                        else if (sch.schoolTypeCode == "MS")
                        {
                            type = "MIDDLE";
                        }
                        else
                        {
                            type = "OTHER";
                        }

                        results.Add(new Object[] { sch.schoolId, sch.uniqueId, sch.schoolName, type, "123 sample road", sch.stateCode, sch.phone });
                    }
                    // District rows follow the school rows in the same file, typed "DISTRICT" and
                    // with an empty address.
                    APIRequest districtRequest = this.request.getCopy();

                    districtRequest.setURL(url + "/eSchoolPlus/District");
                    List<District> district = districtRequest.sendRequest().Cast<District>().ToList();

                    foreach (District dist in district)
                    {
                        results.Add(new Object[] { dist.districtId, dist.uniqueId, dist.districtName, "DISTRICT", "", dist.districtState, dist.phone });
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Students":
                    APIRequest studentRequest = this.request.getCopy();


                    studentRequest.setURL(url + "/eSchoolPLUS/StudentSummary");
                    List<StudentSummary> students = studentRequest.sendRequest().Cast<StudentSummary>().ToList();

                    string org = "";
                    // Maps uniqueStudentId to the next-year record, keeping the first record for a
                    // repeated id. Each summary student can then find its next school and grade in
                    // one lookup.
                    Dictionary<string, StudentNextYear> nextYearDictionary = new Dictionary<string, StudentNextYear>();
                    studentRequest.setURL(url + "/eSchoolPLUS/StudentNextYear");
                    List<StudentNextYear> nextYearList = studentRequest.sendRequest().Cast<StudentNextYear>().ToList();
                    foreach (StudentNextYear nextYearStudent in nextYearList)
                    {
                        if (!nextYearDictionary.ContainsKey(nextYearStudent.uniqueStudentId))
                        {
                            nextYearDictionary[nextYearStudent.uniqueStudentId] = nextYearStudent;
                        }
                    }


                    results.Add(new Object[] { "organizationid", "studentid", "studentinternalID", "webLoginID", "firstName", "lastName", "middleName", "gradeLevel", "gender", "preferredLanguage1ID", "primaryphoneNumber1", "emailAddress", "nextYearOrg", "nextYearGradeLevel" });
                    foreach (StudentSummary stu in students)
                    {
                        // Defaults for each student. Without a next-year record, nextYearOrg and
                        // nextGrade stay empty. With a record whose school is missing from
                        // orgDictionary, only nextYearOrg stays empty.
                        StudentNextYear nextyear = new StudentNextYear();
                        string nextYearOrg = "";
                        string nextGrade = "";
                        string phone = "";
                        if (nextYearDictionary.ContainsKey(stu.uniqueId))
                        {
                            nextYearDictionary.TryGetValue(stu.uniqueId, out nextyear);
                            if (orgDictionary.ContainsKey(nextyear.uniqueSchoolId))
                            {
                                orgDictionary.TryGetValue(nextyear.uniqueSchoolId, out nextYearOrg);
                            }
                            nextGrade = nextyear.gradeCode;
                        }

                        // phone takes the last phone whose type starts with "H" among all contacts
                        // of type "P", so a later match overwrites an earlier one. It stays empty
                        // when none match. A null phoneType fails the null test before StartsWith
                        // is reached.
                        foreach (StudentContact cont in stu.StudentContacts)
                        {
                            if (cont.contactType == "P")
                            {
                                foreach (Phones ph in cont.phones)
                                {
                                    if (ph.phoneType != null && ph.phoneType.StartsWith("H"))
                                    {
                                        phone = ph.phone;
                                    }
                                }
                            }
                        }
                        foreach (Enrollment enroll in stu.Enrollments)
                        {
                            org = "";
                            if (orgDictionary.ContainsKey(enroll.uniqueSchoolId))
                            {
                                orgDictionary.TryGetValue(enroll.uniqueSchoolId, out org);
                            }
                            // Convert.ToDateTime returns DateTime.MinValue for a null string. A
                            // null exitDate therefore parses without error, fails the date
                            // comparison below, and passes through the explicit null test instead.
                            DateTime curEnrollmentExitDate = Convert.ToDateTime(enroll.exitDate);
                            // One row is written per current enrollment, so a student enrolled in
                            // two schools appears twice. org is empty when the school is unknown.
                            if (DateTime.Today < curEnrollmentExitDate || enroll.exitDate == null)
                            {
                                // The student's status is tested inside the enrollment loop. An
                                // inactive student is dropped entirely, while an active one gets a
                                // row for each enrollment with no exit date or an exit date after
                                // today. The comparison ignores case, so "Active" also passes.
                                if (stu.recordStatus.ToLower() == "active")
                                {
                                    results.Add(new Object[] { org, stu.studentId, stu.uniqueId, stu.loginId, stu.firstName, stu.lastName, stu.middleName, enroll.gradeCode, stu.gender, stu.homeLanguageCode, phone, stu.email, nextYearOrg, nextGrade });
                                }
                            }
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;
                case "Staff":
                    APIRequest staffRequest = this.request.getCopy();


                    staffRequest.setURL(url + "/eSchoolPLUS/Staff");
                    List<Staff> staff = staffRequest.sendRequest().Cast<Staff>().ToList();

                    results.Add(new Object[] { "organizationid", "teacherid", "teacherinternalID", "webLoginID", "firstName", "lastName", "middleName", "emailAddress", "roleid" });

                    // One row per staff-school pair in which both the school entry and the staff
                    // record are active. A staff member active in three schools yields three rows,
                    // each with that school's org.
                    foreach (Staff st in staff)
                    {
                        foreach (StaffSchool sch in st.StaffSchools)
                        {
                            org = "";
                            if (orgDictionary.ContainsKey(sch.uniqueSchoolId))
                            {
                                orgDictionary.TryGetValue(sch.uniqueSchoolId, out org);
                            }

                            if (sch.recordStatus.ToLower() == "active" && st.recordStatus.ToLower() == "active")
                            {
                                string role;
                                // The role cell is "8" when the school entry's isTeacher is "yes"
                                // in any case, and "10" otherwise.
                                if (sch.isTeacher.ToLower() == "yes")
                                {
                                    role = "8";
                                }
                                else
                                {
                                    role = "10";
                                }
                                results.Add(new Object[] { org, st.staffId, st.uniqueId, st.loginId, st.firstName, st.lastName, st.middleName, st.email, role});
                            }
                        }
                    }
                    outFile = createFile(outputFileName, results, append);
                    break;
                case "Parents":
                    APIRequest studentParentsRequest = this.request.getCopy();
                    List<string> parentsList = new List<string>();

                    studentParentsRequest.setURL(url + "/eSchoolPLUS/StudentSummary");
                    List<StudentSummary> studentsParents = studentParentsRequest.sendRequest().Cast<StudentSummary>().ToList();

                    results.Add(new Object[] { "organizationid", "parentid", "studentid", "firstName", "lastName", "Relationship", "webLoginID", "primaryphoneNumber", "homephoneNumber", "workphoneNumber","workphoneNumber2", "mobilephoneNumber", "mobilephoneNumber2", "mobilephoneNumber3", "smsNumber", "smsNumber2", "smsNumber3", "otherphoneNumber1", "emailAddress", "preferredLanguage1ID", "address1", "city", "state", "zip" });

                    // Only contacts of type "G" produce rows; every other type falls into the
                    // empty branch. A student with two such contacts yields two rows.
                    foreach (StudentSummary stu in studentsParents)
                    {

                        foreach (StudentContact cont in stu.StudentContacts)
                        {

                            if (cont.contactType != "G")
                            { }
                            else
                            {
                                parentsList.Add(cont.contactId);
                                string parentwebid = "";
                                string primaryphone = "";
                                string homephone = "";
                                string workphone = "";
                                string workphone2 = "";
                                string mobilephone = "";
                                string mobilephone2 = "";
                                string mobilephone3 = "";
                                string mobilephone4 = "";
                                org = "";

                                // org takes the school of the last enrollment that has no exit
                                // date and whose school is known; enrollments with an exit date
                                // are ignored. If none qualifies, org stays empty and the continue
                                // below drops the contact.
                                foreach (Enrollment enroll in stu.Enrollments)
                                {
                                    if (enroll.exitDate == null)
                                    {
                                        if (orgDictionary.ContainsKey(enroll.uniqueSchoolId))
                                        {
                                            orgDictionary.TryGetValue(enroll.uniqueSchoolId, out org);
                                        }
                                    }
                                }
                                foreach (Phones phones in cont.phones)
                                {

                                    // A null phoneType is skipped before any StartsWith or
                                    // Contains call. The tests are independent, so one phone can
                                    // fill several slots. For example, a type of "HW" sets both
                                    // homephone and workphone.
                                    if (phones.phoneType == null) { continue; }
                                    if (phones.phoneType == "P" || phones.phoneType == "P1")
                                    {
                                        primaryphone = phones.phone;
                                    }
                                    if (phones.phoneType.StartsWith("H"))
                                    {
                                        homephone = phones.phone;
                                    }
                                    // Any type containing "W" other than exactly "W2" counts as
                                    // the work phone, such as "W1" or "HW". "W2" fills workphone2
                                    // alone.
                                    if (phones.phoneType.Contains("W") && phones.phoneType != "W2")
                                    {
                                        workphone = phones.phone;
                                    }
                                    if (phones.phoneType == "W2")
                                    {
                                        workphone2 = phones.phone;
                                    }
                                    // The first mobile fills mobilephone and the second fills
                                    // mobilephone2. A later "C" phone overwrites that slot.
                                    if (phones.phoneType.StartsWith("M") && mobilephone == "")
                                    {
                                        mobilephone = phones.phone;
                                    }
                                    else if (phones.phoneType.StartsWith("M") && mobilephone2 == "")
                                    {
                                        mobilephone2 = phones.phone;
                                    }
                                    if (phones.phoneType == "C")
                                    {
                                        mobilephone2 = phones.phone;
                                    }
                                    if (phones.phoneType == "C2")
                                    {
                                        mobilephone3 = phones.phone;
                                    }
                                    // "P2" fills mobilephone4, which is written only to the
                                    // otherphoneNumber1 column.
                                    if (phones.phoneType == "P2")
                                    {
                                        mobilephone4 = phones.phone;
                                    }
                                }

                                // parentwebid carries the loginId only when webAccess is "yes" in
                                // any case; otherwise it stays empty.
                                if (cont.webAccess.ToLower() == "yes")
                                { parentwebid = cont.loginId; }
                                // continue moves on to the next contact. A contact is therefore
                                // listed only when the student has an open enrollment at a known
                                // school, though it was already added to parentsList above.
                                if (org == "" || org == null)
                                {
                                    continue;
                                }


                                // Mobile phones one to three are written twice, first as
                                // mobilephoneNumber 1 to 3 and then as smsNumber 1 to 3. The
                                // address joins street number, prefix, name, type and apartment
                                // with single spaces, so blank parts leave extra spaces: number
                                // "12", null prefix, name "Oak" and nothing else gives "12  Oak
                                // ".
                                results.Add(new Object[] {  org, cont.contactId, stu.studentId, cont.firstName, cont.lastName, cont.relationCode, parentwebid, primaryphone, homephone, workphone, workphone2, mobilephone, mobilephone2, mobilephone3, mobilephone,
                                    mobilephone2, mobilephone3, mobilephone4, cont.email, cont.languageCode, cont.streetNumber+" "+ cont.streetPrefix+" "+cont.streetName+" "+cont.streetType+" "+cont.apartment, cont.city, cont.state, cont.zipcode});
                            }

                        }
                    }


                    outFile = createFile(outputFileName, results, append);
                    break;
                case "Contacts":
                    APIRequest studentContactRequest = this.request.getCopy();

                    studentContactRequest.setURL(url + "/eSchoolPLUS/StudentSummary");
                    List<StudentSummary> studentsContact = studentContactRequest.sendRequest().Cast<StudentSummary>().ToList();

                    results.Add(new Object[] { "organizationid", "parentid", "studentid", "firstName", "lastName", "webLoginID", "primaryphoneNumber", "homephoneNumber", "workphoneNumber", "mobilephoneNumber", "mobilephoneNumber2" , "smsNumber", "smsNumber2", "emailAddress"});

                    foreach (StudentSummary stu in studentsContact)
                    {

                        foreach (StudentContact cont in stu.StudentContacts)
                        {

                            // Only contacts of type "O" who live with the student are listed;
                            // every other contact falls into the empty branch. livingWith is
                            // lowered before comparing, so "Yes" matches as well.
                            if (cont.livingWith.ToLower() != "yes" || cont.contactType != "O")
                            { }
                            else
                            {
                                string parentwebid = "";
                                string primaryphone = "";
                                string homephone = "";
                                string workphone = "";
                                string mobilephone = "";
                                string smsphone = "";
                                string smsphone2 = "";

                                org = "";

                                foreach (Enrollment enroll in stu.Enrollments)
                                {
                                    if (enroll.exitDate == null)
                                    {
                                        if (orgDictionary.ContainsKey(enroll.uniqueSchoolId))
                                        {
                                            orgDictionary.TryGetValue(enroll.uniqueSchoolId, out org);
                                        }
                                    }
                                }
                                // Unlike the Parents export, each prefix fills one slot, and a
                                // later phone with the same prefix overwrites it: two "M" phones
                                // leave the second in mobilephone. Any type starting with "C"
                                // becomes the sms phone, and "P2" sets smsphone2.
                                foreach (Phones phones in cont.phones)
                                {

                                    if (phones.phoneType == null) { continue; }
                                    if (phones.phoneType == "P"|| phones.phoneType == "P1")
                                    {
                                        primaryphone = phones.phone;
                                    }
                                    if (phones.phoneType.StartsWith("H"))
                                    {
                                        homephone = phones.phone;
                                    }
                                    if (phones.phoneType.StartsWith("W"))
                                    {
                                        workphone = phones.phone;
                                    }
                                    if (phones.phoneType.StartsWith("M"))
                                    {
                                        mobilephone = phones.phone;
                                    }
                                    if(phones.phoneType.StartsWith("C"))
                                    {
                                        smsphone = phones.phone;
                                    }
                                    if(phones.phoneType == "P2")
                                    {
                                        smsphone2 = phones.phone;
                                    }
                                }

                                // As in Parents, the login is shown only with web access, and a
                                // student without an open enrollment at a known school contributes
                                // no contacts.
                                if (cont.webAccess.ToLower() == "yes")
                                { parentwebid = cont.loginId; }
                                if (org == "" || org == null)
                                {
                                    continue;
                                }


                                // The mobile and sms values repeat in the sms columns, as in
                                // the Parents export. The "P2" number has no column here.
                                results.Add(new Object[] { org, cont.contactId, stu.studentId, cont.firstName, cont.lastName, parentwebid, primaryphone, homephone, workphone, mobilephone, smsphone, mobilephone, smsphone, cont.email});
                            }

                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;
                case "Attendance":
                    // Codes are keyed by uniqueId, keeping the first code for a repeated id, so
                    // each attendance value finds its code and description in one lookup.
                    Dictionary<string, AttendanceCode> attendanceCodeDictionary = new Dictionary<string, AttendanceCode>();
                    Student student = new Student();
                    APIRequest attendanceRequest = this.request.getCopy();

                    attendanceRequest.setURL(url + "/eSchoolPLUS/AttendanceCode");
                    List<AttendanceCode> attendanceCodes = attendanceRequest.sendRequest().Cast<AttendanceCode>().ToList();
                    foreach (AttendanceCode code in attendanceCodes)
                    {
                        if (!attendanceCodeDictionary.ContainsKey(code.uniqueId))
                        {
                            attendanceCodeDictionary[code.uniqueId] = code;
                        }
                    }


                    // The whole period attendance table is downloaded unfiltered, in pages of
                    // 3000. One row is written per attendance value, not per record.
                    attendanceRequest.setURL(url + "/eSchoolPLUS/StudentAttendanceByPeriod");
                    List<StudentAttendanceByPeriod> attendanceSummaries = attendanceRequest.sendRequest().Cast<StudentAttendanceByPeriod>().ToList();

                    results.Add(new Object[] { "organizationid", "studentid", "date", "category", "description", "period" });
                    foreach (StudentAttendanceByPeriod summary in attendanceSummaries)
                    {
                        // The code persists across the values of one record, so a value with an
                        // unknown code repeats the previous value's code. The student is reset
                        // per record.
                        AttendanceCode currentCode = new AttendanceCode();
                        student = new Student();
                        foreach (AttendanceValue attendanceValue in summary.AttendanceValues)
                        {
                            // org depends only on the record, so every value of a record gets the
                            // same org. An unknown school gives an empty org.
                            org = "";
                            if (orgDictionary.ContainsKey(summary.uniqueSchoolId))
                            {
                                orgDictionary.TryGetValue(summary.uniqueSchoolId, out org);
                            }
                            if (attendanceCodeDictionary.ContainsKey(attendanceValue.attendanceCodeUniqueId))
                            {
                                attendanceCodeDictionary.TryGetValue(attendanceValue.attendanceCodeUniqueId, out currentCode);
                            }
                            if (studentDictionary.ContainsKey(summary.uniqueStudentId))
                            {
                                studentDictionary.TryGetValue(summary.uniqueStudentId, out student);
                            }

                            // When the student is not found, the studentid is left empty.
                            results.Add(new Object[] { org, student.studentId, summary.attendanceDate, currentCode.attendanceCode, currentCode.attendanceDescription, summary.attendancePeriod });
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Terms":
                    APIRequest calendarRequest = this.request.getCopy();

                    calendarRequest.setURL(url + "/eSchoolPLUS/Calendar");
                    List<Calendar> calendar = calendarRequest.sendRequest().Cast<Calendar>().ToList();

                    results.Add(new Object[] { "organizationid", "termid", "name", "startDate", "endDate" });
                    foreach (Calendar cal in calendar)
                    {
                        org = "";
                        if (orgDictionary.ContainsKey(cal.uniqueSchoolId))
                        {
                            orgDictionary.TryGetValue(cal.uniqueSchoolId, out org);
                        }

                        if (cal.recordStatus.ToLower() == "active")
                        {
                            results.Add(new Object[] { org, cal.calendarId + cal.schoolYear, "Year " + cal.schoolYear, cal.startDate, cal.endDate });

                            foreach (Term term in cal.Terms)
                            {
                                results.Add(new Object[] { org, cal.calendarId + term.term, "Term " + term.term, term.startDate, term.endDate });

                            }

                            foreach (MarkingPeriod markingPeriod in cal.MarkingPeriods)
                            {
                                results.Add(new Object[] { org, cal.calendarId + markingPeriod.markingPeriod, markingPeriod.markingPeriod, markingPeriod.startDate, markingPeriod.endDate });

                            }
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Daily Attendance":
                    Dictionary<string, AttendanceCode> dailyAttendanceCodeDictionary = new Dictionary<string, AttendanceCode>();
                    Student dailyStudent = new Student();
                    APIRequest dailyAttendanceRequest = this.request.getCopy();

                    dailyAttendanceRequest.setURL(url + "/eSchoolPLUS/AttendanceCode");
                    List<AttendanceCode> dailyAttendanceCodes = dailyAttendanceRequest.sendRequest().Cast<AttendanceCode>().ToList();
                    foreach (AttendanceCode code in dailyAttendanceCodes)
                    {
                        if (!dailyAttendanceCodeDictionary.ContainsKey(code.uniqueId))
                        {
                            dailyAttendanceCodeDictionary[code.uniqueId] = code;
                        }
                    }


                    // Filters by today's local date in yyyy-MM-dd form, so a run sees only records
                    // dated the day it runs. The rows then follow the same per-value logic as the
                    // Attendance export, including the carried-over code and the empty studentid
                    // for an unknown student.
                    dailyAttendanceRequest.setURL(url + "/eSchoolPLUS/StudentAttendanceByPeriod/filter/attendanceDate/" + DateTime.Today.ToString("yyyy-MM-dd"));
                    List<StudentAttendanceByPeriod> dailyAttendanceSummaries = dailyAttendanceRequest.sendRequest().Cast<StudentAttendanceByPeriod>().ToList();

                    results.Add(new Object[] { "organizationid", "studentid", "date", "category", "description", "period" });
                    foreach (StudentAttendanceByPeriod summary in dailyAttendanceSummaries)
                    {
                        AttendanceCode currentCode = new AttendanceCode();
                        dailyStudent = new Student();
                        foreach (AttendanceValue attendanceValue in summary.AttendanceValues)
                        {
                            org = "";
                            if (orgDictionary.ContainsKey(summary.uniqueSchoolId))
                            {
                                orgDictionary.TryGetValue(summary.uniqueSchoolId, out org);
                            }
                            if (dailyAttendanceCodeDictionary.ContainsKey(attendanceValue.attendanceCodeUniqueId))
                            {
                                dailyAttendanceCodeDictionary.TryGetValue(attendanceValue.attendanceCodeUniqueId, out currentCode);
                            }
                            if (studentDictionary.ContainsKey(summary.uniqueStudentId))
                            {
                                studentDictionary.TryGetValue(summary.uniqueStudentId, out dailyStudent);
                            }

                            results.Add(new Object[] { org, dailyStudent.studentId, summary.attendanceDate, currentCode.attendanceCode, currentCode.attendanceDescription, summary.attendancePeriod });
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Courses":
                    APIRequest courseRequest = this.request.getCopy();

                    // Courses come from the OneRoster endpoint. The course's org sourcedId is
                    // looked up in a map keyed by eSchoolPLUS uniqueIds, so org is filled only
                    // where the two ids coincide and is empty otherwise.
                    courseRequest.setURL(url + "/OneRoster/Courses");
                    List<Course> course = courseRequest.sendRequest().Cast<Course>().ToList();

                    results.Add(new Object[] { "organizationid", "courseid", "name" });

                    foreach (Course cor in course)
                    {
                        org = "";
                        if (orgDictionary.ContainsKey(cor.org.sourcedId))
                        {
                            orgDictionary.TryGetValue(cor.org.sourcedId, out org);
                        }


                        results.Add(new Object[] { org, cor.courseCode, cor.title });
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;


                case "Sections":
                    APIRequest sectionRequest = this.request.getCopy();
                    // teacher is emptied for each section, so a section with no qualifying staff
                    // has none. When several staff qualify, the last one wins.
                    string teacher = "";

                    sectionRequest.setURL(url + "/eSchoolPLUS/CourseSection");
                    List<CourseSection> sections = sectionRequest.sendRequest().Cast<CourseSection>().ToList();

                    results.Add(new Object[] { "organizationid", "sectionid", "courseid", "teacherinternalID", "period", "room" });

                    foreach (CourseSection section in sections)
                    {
                        org = "";
                        if (orgDictionary.ContainsKey(section.uniqueSchoolId))
                        {
                            orgDictionary.TryGetValue(section.uniqueSchoolId, out org);
                        }
                        string period = "";
                        // period is the single period when start and end match, and a range
                        // otherwise. For example, start "3" and end "5" give "3-5".
                        if (section.startPeriod == section.endPeriod)
                        {
                            period = section.startPeriod;
                        }
                        else
                        {
                            period = section.startPeriod + "-" + section.endPeriod;
                        }

                        teacher = "";
                        foreach (Staff sectionStaff in section.Staffs)
                        {
                            // A staff id whose second hyphen-separated part is exactly "0" is
                            // passed over: "12-0" is skipped and "12-1" becomes the teacher. An id
                            // with no hyphen has no index 1, so Split's result throws
                            // IndexOutOfRangeException.
                            if (sectionStaff.uniqueStaffid.Split('-')[1] == "0")
                            { continue; }
                            teacher = sectionStaff.uniqueStaffid;
                        }

                        results.Add(new Object[] { org, section.uniqueId, section.courseId, teacher, period, section.roomId });
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;


                case "Schedule":
                    APIRequest scheduleRequest = this.request.getCopy();

                    scheduleRequest.setURL(url + "/eSchoolPLUS/CourseSectionRoster");
                    List<CourseSectionRoster> schedules = scheduleRequest.sendRequest().Cast<CourseSectionRoster>().ToList();

                    results.Add(new Object[] { "organizationid", "sectionid", "studentid", "startDate", "endDate" });


                    // Every calendar is downloaded once, before the roster loop, and is scanned
                    // again for each open enrollment below.
                    scheduleRequest.setURL(url + "/eSchoolPLUS/Calendar");
                    calendar = scheduleRequest.sendRequest().Cast<Calendar>().ToList();

                    foreach (CourseSectionRoster schedule in schedules)
                    {
                        student = new Student();

                        org = "";
                        string enddate = "";

                        if (studentDictionary.ContainsKey(schedule.uniqueStudentId))
                        {
                            studentDictionary.TryGetValue(schedule.uniqueStudentId, out student);
                        }
                        // The student comes from the /Student download in GetStudentInfo. A roster
                        // entry whose student is unknown keeps a new Student with null Enrollments
                        // and produces no row.
                        if (student.Enrollments != null && student.Enrollments.Count() != 0)
                        {
                            foreach (Enrollment enroll in student.Enrollments)
                            {
                                // One row per active enrollment, for every section the student is
                                // rostered in. A student with two active enrollments gets two rows
                                // per section, each carrying that enrollment's org and dates.
                                if(enroll.recordStatus.ToLower() == "active")
                                {
                                    org = "";
                                    enddate = "";
                                    if (orgDictionary.ContainsKey(enroll.uniqueSchoolId))
                                    {
                                        orgDictionary.TryGetValue(enroll.uniqueSchoolId, out org);
                                    }

                                    // An open enrollment ends on the endDate of the last calendar,
                                    // in list order, that belongs to the same school; with no such
                                    // calendar, enddate stays empty. A closed enrollment ends on
                                    // its own exitDate.
                                    if (enroll.exitDate == null)
                                    {
                                        foreach (Calendar cal in calendar)
                                        {
                                            if (cal.uniqueSchoolId == enroll.uniqueSchoolId)
                                            {
                                                enddate = cal.endDate;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        enddate = enroll.exitDate;
                                    }

                                    results.Add(new Object[] { org, schedule.uniqueCourseSectionId, student.studentId, enroll.entryDate, enddate });
                                }
                            }
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Bus Routes":
                    APIRequest transportationRequest = this.request.getCopy();

                    transportationRequest.setURL(url + "/eSchoolPLUS/StudentTransportation");
                    List<StudentTransportation> transportationList = transportationRequest.sendRequest().Cast<StudentTransportation>().ToList();

                    results.Add(new Object[] { "organizationid", "studentid", "busid", "routeType", "stopDescription", "dropOffTime", "pickUpTime" });

                    foreach (StudentTransportation transport in transportationList)
                    {
                        // One row per travel detail. The student and org lookups are repeated for
                        // each detail of the same transportation record.
                        foreach (TravelDetail detail in transport.TravelDetails)
                        {
                            student = new Student();
                            org = "";
                            if (studentDictionary.ContainsKey(transport.uniqueStudentId))
                            {
                                studentDictionary.TryGetValue(transport.uniqueStudentId, out student);
                            }
                            // org ends as the last known school among all of the student's
                            // enrollments. An unknown student has null Enrollments and keeps
                            // an empty org.
                            foreach (Enrollment enroll in student.Enrollments ?? new List<Enrollment>())
                            {
                                if (orgDictionary.ContainsKey(enroll.uniqueSchoolId))
                                {
                                    orgDictionary.TryGetValue(enroll.uniqueSchoolId, out org);
                                }
                            }
                            // Direction "toSchool" is the AM route, with the stop time in
                            // dropOffTime. Any other value, null included, is the PM route, with
                            // the time in pickUpTime.
                            if (transport.travelDirection == "toSchool")
                            {
                                results.Add(new Object[] { org, student.studentId, detail.busNumber, "AM", detail.busStopDescription, detail.busStopTime, "" });
                            }
                            else
                            {
                                results.Add(new Object[] { org, student.studentId, detail.busNumber, "PM", detail.busStopDescription, "", detail.busStopTime });
                            }
                        }
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;


                case "Assignments":
                    APIRequest assignmentRequest = this.request.getCopy();

                    assignmentRequest.setURL(url + "/OneRoster/LineItems");
                    List<LineItem> lineitems = assignmentRequest.sendRequest().Cast<LineItem>().ToList();
                    this.log.writeLog("Found " + lineitems.Count() + " Assignments", false);

                    assignmentRequest.setURL(url + "/OneRoster/categories");
                    List<Category> catList = assignmentRequest.sendRequest().Cast<Category>().ToList();

                    assignmentRequest.setURL(url + "/OneRoster/classes");
                    List<Class> classesList = assignmentRequest.sendRequest().Cast<Class>().ToList();

                    // Maps each class sourcedId to its school's sourcedId, keeping the first class
                    // for a repeated id, so a line item can be placed in an organization.
                    Dictionary<string, string> orgClassDictionary = new Dictionary<string, string>();

                    Dictionary<string, Category> categoryDictionary = new Dictionary<string, Category>();
                    foreach (var category in catList)
                    {
                        if (!categoryDictionary.ContainsKey(category.sourcedId))
                        {
                            categoryDictionary[category.sourcedId] = category;
                        }
                    }
                    foreach (var cl in classesList)
                    {
                        if (!orgClassDictionary.ContainsKey(cl.sourcedId))
                        {
                            orgClassDictionary[cl.sourcedId] = cl.school.sourcedId;
                        }
                    }

                    // This header differs from the executeQuery Assignments header. It starts with
                    // organizationid, puts sectionid before type and description, and ends at
                    // possible.
                    results.Add(new Object[] { "organizationid","assignmentid", "sectionid", "type", "description", "dueDate", "assignedDate", "possible" });

                    foreach (LineItem line in lineitems)
                    {
                        // orgid is resolved in two hops: class sourcedId to school sourcedId, then
                        // school sourcedId to the short id in orgDictionary. Class "c1" with
                        // school "s1" mapped to "050" writes "050". If only the second hop misses,
                        // the school sourcedId itself is written.
                        string orgid = "";
                        Category currentCategory = new Category();
                        if (categoryDictionary.ContainsKey(line.category.sourcedId))
                        {
                            categoryDictionary.TryGetValue(line.category.sourcedId, out currentCategory);
                        }
                        if (orgClassDictionary.ContainsKey(line.@class.sourcedId))
                        {
                            orgClassDictionary.TryGetValue(line.@class.sourcedId, out orgid);
                        }
                        if (orgDictionary.ContainsKey(orgid))
                        {
                            orgDictionary.TryGetValue(orgid, out orgid);
                        }
                        results.Add(new Object[] { orgid, line.sourcedId, line.@class.sourcedId, currentCategory.title, line.title, line.dueDate, line.assignDate, line.resultValue.max });


                    }
                    outFile = createFile(outputFileName, results, append);
                    break;

                case "Assignment Scores":
                    Dictionary<string, LineItem> lineItemDictionary = new Dictionary<string, LineItem>();

                    APIRequest assignmentScoreRequests = this.request.getCopy();

                    assignmentScoreRequests.setURL(url + "/OneRoster/results");
                    List<Result> resultsList = assignmentScoreRequests.sendRequest().Cast<Result>().ToList();

                    assignmentScoreRequests.setURL(url + "/OneRoster/lineitems");
                    lineitems = assignmentScoreRequests.sendRequest().Cast<LineItem>().ToList();

                    assignmentScoreRequests.setURL(url + "/OneRoster/classes");
                    classesList = assignmentScoreRequests.sendRequest().Cast<Class>().ToList();

                    Dictionary<string, string> assignmentOrgDictionary = new Dictionary<string, string>();

                    orgClassDictionary = new Dictionary<string, string>();
                    foreach (var cl in classesList)
                    {
                        if (!orgClassDictionary.ContainsKey(cl.sourcedId))
                        {
                            orgClassDictionary[cl.sourcedId] = cl.school.sourcedId;
                        }
                    }
                    // One pass over the line items fills two maps keyed by line item sourcedId.
                    // One holds the line item itself; the other holds its org, found by the same
                    // two hops as the Assignments export. The first entry is kept for a repeated
                    // id.
                    foreach (var lineItem in lineitems)
                    {
                        string orgid = "";
                        if (!lineItemDictionary.ContainsKey(lineItem.sourcedId))
                        {
                            lineItemDictionary[lineItem.sourcedId] = lineItem;
                        }
                        if (orgClassDictionary.ContainsKey(lineItem.@class.sourcedId))
                        {
                            orgClassDictionary.TryGetValue(lineItem.@class.sourcedId, out orgid);
                        }
                        if (orgDictionary.ContainsKey(orgid))
                        {
                            orgDictionary.TryGetValue(orgid, out orgid);
                        }
                        if (!assignmentOrgDictionary.ContainsKey(lineItem.sourcedId))
                        {
                            assignmentOrgDictionary[lineItem.sourcedId] = orgid;
                        }
                    }

                    results.Add(new Object[] { "organizationid", "assignmentid", "sectionid", "studentid", "percent", "grade", "points" });
                    foreach (Result res in resultsList)
                    {
                        string orgid = "";
                        LineItem line = new LineItem();
                        student = new Student();
                        if (lineItemDictionary.ContainsKey(res.lineitem.sourcedId))
                        {
                            lineItemDictionary.TryGetValue(res.lineitem.sourcedId, out line);
                        }

                        // res.student.sourcedId is looked up in the map from GetStudentInfo, which
                        // holds students under both uniqueId and oneRosterUserId. An unmatched
                        // result keeps a new Student and writes a null studentid.
                        if (studentDictionary.ContainsKey(res.student.sourcedId))
                        {
                            studentDictionary.TryGetValue(res.student.sourcedId, out student);
                        }

                        if (assignmentOrgDictionary.ContainsKey(res.lineitem.sourcedId))
                        {
                            assignmentOrgDictionary.TryGetValue(res.lineitem.sourcedId, out orgid);
                        }

                        // Convert.ToDecimal parses with the current culture and returns 0 for a
                        // null string, so a missing score counts as zero. percent is score over
                        // max times 100, rounded to two places: 1 out of 3 gives 33.33. A max of
                        // zero, including a null max, leaves "0".
                        decimal score = Convert.ToDecimal(res.score);
                        decimal max = Convert.ToDecimal(line.resultValue.max);
                        string percent = "0";
                        if (max != 0)
                        {
                            percent = decimal.Round((score / max) * 100, 2) + "";
                        }

                        // The grade cell is always empty. The points cell carries the raw score
                        // string, not the parsed value.
                        results.Add(new Object[] { orgid, res.lineitem.sourcedId, line.@class.sourcedId, student.studentId, percent, "", res.score });
                    }

                    outFile = createFile(outputFileName, results, append);
                    break;
            }
            sw.Stop();
            TimeSpan span = sw.Elapsed;
            // Only the Hours component of the span is printed, so whole days are not shown. An
            // elapsed time of 65.042 seconds prints as "00 hours 01 minutes 05.042 seconds".
            string elapsedTime = String.Format("{0:00} hours {1:00} minutes {2:00}.{3:000} seconds", span.Hours, span.Minutes, span.Seconds, span.Milliseconds);
            this.log.writeLog(name.ToUpper() + " query completed in: " + elapsedTime, false);
            return outFile;
        }

        /// <summary>
        /// Maps each school's and district's uniqueId to its short schoolId or districtId, the form
        /// rows use for organizationid. Schools are added first, so when a district shares a
        /// uniqueId with a school, the school's entry is kept. Every caller treats a missing key as
        /// an unknown organization and writes an empty org.
        /// </summary>
        public Dictionary<string, string> GetOrgDict()
        {
            Dictionary<string, string> orgDictionary = new Dictionary<string, string>();

            APIRequest schoolRequest = this.request.getCopy();
            schoolRequest.setURL(url + "/eSchoolPLUS/School");
            List<School> school = schoolRequest.sendRequest().Cast<School>().ToList();

            foreach (School sch in school)
            {
                if (!orgDictionary.ContainsKey(sch.uniqueId))
                {
                    orgDictionary[sch.uniqueId] = sch.schoolId;
                }

            }
            APIRequest districtRequest = this.request.getCopy();

            // This path is spelled "/eSchoolPlus". sendRequest compares the segment only with
            // "OneRoster", so the spelling does not change how the response is parsed.
            districtRequest.setURL(url + "/eSchoolPlus/District");
            List<District> district = districtRequest.sendRequest().Cast<District>().ToList();

            foreach (District dist in district)
            {
                if (!orgDictionary.ContainsKey(dist.uniqueId))
                {
                    orgDictionary[dist.uniqueId] = dist.districtId;
                }
            }
            return orgDictionary;
        }

        /// <summary>
        /// Maps students from the /Student endpoint so they can be found by either key. eSchoolPLUS
        /// records such as attendance, rosters and transportation carry uniqueStudentId. OneRoster
        /// results carry a student sourcedId, which is checked against the oneRosterUserId keys. If
        /// one student's oneRosterUserId equals another's uniqueId, whichever was added first owns
        /// the key.
        /// </summary>
        public Dictionary<string, eSchoolPlusQueryExecuter.Student> GetStudentInfo()
        {
            Dictionary<string, eSchoolPlusQueryExecuter.Student> studentDictionary = new Dictionary<string, eSchoolPlusQueryExecuter.Student>();


            APIRequest studentRequest = this.request.getCopy();
            studentRequest.setURL(url + "/eSchoolPLUS/Student");
            List<Student> students = studentRequest.sendRequest().Cast<Student>().ToList();

            foreach (Student stu in students)
            {
                if (!studentDictionary.ContainsKey(stu.uniqueId))
                {
                    studentDictionary[stu.uniqueId] = stu;
                }
                // A student without a oneRosterUserId is stored under its uniqueId only, because
                // dictionary keys cannot be null.
                if (stu.oneRosterUserId != null && !studentDictionary.ContainsKey(stu.oneRosterUserId))
                {
                    studentDictionary[stu.oneRosterUserId] = stu;
                }
            }

            return studentDictionary;
        }


        /// <summary>
        /// Builds OAuth-signed GET requests for one endpoint at a time and gathers every page of
        /// the response. The URL is held as state and replaced by setURL. Each send overwrites
        /// result and urlWithPage, so an instance serves one request after another.
        /// </summary>
        private class APIRequest
        {
            private TimeSpan requestTime;
            /// <summary>
            /// Last URL requested, either a page or the count probe. The catch in sendRequest puts
            /// it in the exception message.
            /// </summary>
            private string urlWithPage;

            /// <summary>
            /// Holds "No Response" before the first page, the raw text of the latest page once one
            /// arrives, and the error message plus URL after a failure.
            /// </summary>
            public string result { get; set; }
            public string url { get; set; }
            public string consumerKey { get; set; }
            public string consumerSecret { get; set; }
            /// <summary>
            /// Counts sendRequest calls on this instance. getCopy does not copy it, so every copy
            /// starts again at zero.
            /// </summary>
            public int attempts { get; set; }

            public APIRequest(string consumerKey, string consumerSecret)
            {
                this.consumerKey = consumerKey;
                this.consumerSecret = consumerSecret;
                result = "";
            }

            /// <summary>
            /// Returns every item from every page as plain objects. A page that fails throws, with
            /// its URL in the message.
            /// </summary>
            public List<Object> sendRequest()
            {
                attempts++;

                result = "No Response";
                // If the count request throws, nothing is caught at this level.
                decimal numOfPages = GetNumOfPages();
                List<Object> listOfObjects = new List<Object>();
                int i = 0;
                // numOfPages counts down while i counts up, so a count of 3 requests pages 0, 1
                // and 2 in order. A count of zero sends no page request and returns an empty list.
                while (numOfPages > 0)
                {
                    try
                    {
                        DateTime before = DateTime.Now;
                        urlWithPage = GetPageURL(this.url, i);

                        // Downloads one page signed with HMAC-SHA1 from the consumer key and
                        // secret, and decodes the bytes as UTF-8.
                        result = Encoding.UTF8.GetString(OAuth.Download("GET", "HMAC-SHA1", urlWithPage, this.consumerKey, this.consumerSecret, "", ""));
                        DateTime time = DateTime.Now;
                        requestTime = time.Subtract(before);

                        var urlSections = url.Split('/');
                        // Index 6 is the path segment right after "/eSchoolPLUS" or "/OneRoster"
                        // when the base URL itself has three path segments, so this depends on the
                        // shape of the configured base URL. A URL with fewer segments throws here,
                        // and the catch below passes that on.
                        if (urlSections[6] == "OneRoster")
                        {
                            // Wraps a OneRoster body in brackets so that the Substring below,
                            // which drops the first and last characters, leaves the object whole.
                            // For every other body the Substring strips its outer pair, so
                            // "[{...}]" becomes "{...}".
                            result = "[\r\n  " + result + " \r\n]";
                        }
                        // Deserializes into RootObject, whose list properties are named after the
                        // response keys. Json.NET matches names without regard to case by default,
                        // so "lineItems" and "LineItems" fill the same list. A body shorter than
                        // two characters makes Substring throw, and the catch wraps that.
                        RootObject output = Newtonsoft.Json.JsonConvert.DeserializeObject<RootObject>(result.Substring(1, result.Length - 2));
                        PropertyInfo[] infos = output.GetType().GetProperties();
                        // Every non-null list property is copied into the result through
                        // reflection. The caller's Cast<T> then succeeds only when the response
                        // held items of the expected type; items of another type make Cast throw
                        // InvalidCastException once ToList enumerates them.
                        foreach (var info in infos)
                        {
                            if (info.Name != "pagingInfo")
                            {
                                if (info.GetValue(output) != null)
                                {
                                    object value = info.GetValue(output);
                                    IEnumerable<Object> items = (IEnumerable<Object>)value;
                                    listOfObjects.AddRange(items);

                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failing page, whether from the download, the URL check or the parse,
                        // is rethrown with the page URL appended and the original exception as
                        // inner. The pages already gathered are lost with the list.
                        result = ex.Message + "url:" + urlWithPage;
                        throw new Exception(result, ex);
                    }
                    numOfPages = numOfPages - 1;
                    i = i + 1;
                }

                return listOfObjects;
            }

            /// <summary>
            /// Returns url with the limit and offset that ask for the zero-based page pageIndex.
            /// </summary>
            public string GetPageURL(string url, decimal pageIndex)
            {
                string urlWithPage = "";
                // offset is pageIndex times 3000 plus 1: page 1 asks for offset 3001 and page 2
                // for 6001, while page 0 sends no offset. The limit is joined with "?", and every
                // caller here passes a bare path without a query string.
                decimal offset = ((pageIndex * 3000) + 1);

                if (pageIndex == 0)
                {
                    urlWithPage = url + "?limit=3000";
                }
                else
                {
                    urlWithPage = url + "?limit=3000&offset=" + offset;
                }

                return urlWithPage;
            }

            /// <summary>
            /// Asks for a single item and reads the total from the X-Total-Count response header;
            /// the body is never read. The page count is the total divided by 3000, rounded up:
            /// 7500 items give 3 pages and 3000 give 1. A missing header converts from null to 0
            /// and yields zero pages.
            /// </summary>
            public decimal GetNumOfPages()
            {
                decimal numOfPage = 1;

                urlWithPage = url + "?limit=1";

                HttpWebRequest request = OAuth.buildRequest("GET", "HMAC-SHA1", urlWithPage, this.consumerKey, this.consumerSecret, "", "", "");

                string sCount = "";
                decimal totalCount;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        Stream resStream = response.GetResponseStream();
                        sCount = response.Headers["X-Total-Count"];
                    }
                }

                totalCount = Convert.ToDecimal(sCount);
                numOfPage = Math.Ceiling(totalCount / 3000);

                return numOfPage;
            }

            /// <summary>
            /// Copies only the credentials and the current URL. result, attempts and the private
            /// fields start fresh in the copy, so copies never share per-send state.
            /// </summary>
            public APIRequest getCopy()
            {
                APIRequest copy = new APIRequest(this.consumerKey, this.consumerSecret);
                copy.setURL(this.url);
                return copy;
            }

            /// <summary>
            /// Sets the bare endpoint for the next send. GetPageURL adds the paging query later,
            /// and the count probe appends its own limit.
            /// </summary>
            public void setURL(string urlIn)
            {
                url = urlIn;
            }

        }

        /// <summary>
        /// School record from /eSchoolPLUS/School. uniqueId is the key of the org map and schoolId
        /// the value written to rows. When the same type appears as Class.school in OneRoster data,
        /// only sourcedId is read.
        /// </summary>
        public class School
        {
            public string uniqueId { get; set; }
            public string sourcedId { get; set; }
            public string uniqueDistrictId { get; set; }
            public string uniqueSchoolId { get; set; }
            public string schoolId { get; set; }
            public string schoolName { get; set; }
            public string abbreviation { get; set; }
            public string schoolTypeCode { get; set; }
            public string uniqueCalendarId { get; set; }
            public string stateCode { get; set; }

            public string phone { get; set; }
            public string recordStatus { get; set; }
            public string href { get; set; }
            public string type { get; set; }

        }
        /// <summary>
        /// Read by GetOrgDict and the Organization export. districtId is the short id that rows
        /// carry as organizationid.
        /// </summary>
        public class District
        {
            public string uniqueId { get; set; }
            public string districtId { get; set; }
            public string districtName { get; set; }
            public string districtState { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string stateDistrictCode { get; set; }
            public string phone { get; set; }
            public string email { get; set; }
            public string recordStatus { get; set; }

        }

        /// <summary>
        /// A null exitDate marks an open enrollment in the Students, Parents, Contacts and Schedule
        /// exports; Students also keeps enrollments with an exit date after today. Dates stay
        /// strings and are parsed only in Students.
        /// </summary>
        public class Enrollment
        {
            public string uniqueSchoolId { get; set; }
            public string entryDate { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string calendar { get; set; }
            public string gradeCode { get; set; }
            public string recordStatus { get; set; }
            public string exitDate { get; set; }

        }

        /// <summary>
        /// Filled from /eSchoolPLUS/Student and the studentId filter, and also the type of
        /// Result.student, where only sourcedId is read. A new Student used as a fallback has null
        /// fields and null Enrollments, which the exports pass through as empty cells or skipped
        /// rows.
        /// </summary>
        public class Student
        {
            public string uniqueId { get; set; }
            public string studentId { get; set; }
            public string oneRosterUserId { get; set; }
            public string previousStudentId { get; set; }
            public string firstName { get; set; }
            public string middleName { get; set; }
            public string lastName { get; set; }
            public string nickname { get; set; }
            public List<Enrollment> Enrollments { get; set; }
            public string gender { get; set; }
            public string graduationYear { get; set; }
            public string loginId { get; set; }
            public string webAccess { get; set; }
            public string recordStatus { get; set; }
            public string homeLanguageCode { get; set; }
            public string curriculumCode { get; set; }
            public string curriculum { get; set; }
            public string houseTeamCode { get; set; }
            public string email { get; set; }
            public string generation { get; set; }
            public string href { get; set; }
            public string type { get; set; }
            public string sourcedId { get; set; }
        }


        /// <summary>
        /// A contact of a student. contactType and livingWith choose the export it feeds: "G" for
        /// Parents, "O" living with the student for Contacts, and "P" for the phone in Students.
        /// </summary>
        public class StudentContact
        {
            public string uniqueContactId { get; set; }
            public string contactId { get; set; }
            public string contactPriority { get; set; }
            public string livingWith { get; set; }
            public string webAccess { get; set; }
            public string contactType { get; set; }
            public string relationCode { get; set; }

            public string firstName { get; set; }
            public string first_name { get; set; }

            public string middle_name { get; set; }

            public string lastName { get; set; }

            public string last_name { get; set; }

            public string loginId { get; set; }
            public string email_preference { get; set; }
            public string languageCode { get; set; }
            public string streetPrefix { get; set; }
            public string streetNumber { get; set; }
            public string streetName { get; set; }
            public string streetType { get; set; }
            public string apartment { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zipcode { get; set; }

            public List<Phones> phones { get; set; }

            public string email { get; set; }
            public string complex { get; set; }
        }

        /// <summary>
        /// One phone of a contact. Each export picks the slot from phoneType by prefix or exact
        /// match, and a null phoneType is skipped.
        /// </summary>
        public class Phones
        {
            public string uniqueId { get; set; }
            public string phoneType { get; set; }
            public string phone { get; set; }
            public string phoneIsListed { get; set; }
        }

        /// <summary>
        /// Like Student, but it carries StudentContacts. It is used by the Students, Parents and
        /// Contacts exports, each of which downloads the full summary list again.
        /// </summary>
        public class StudentSummary
        {
            public string uniqueId { get; set; }
            public string studentId { get; set; }
            public string oneRosterUserId { get; set; }
            public string previousStudentId { get; set; }
            public string firstName { get; set; }
            public string middleName { get; set; }
            public string lastName { get; set; }
            public string nickname { get; set; }
            public List<Enrollment> Enrollments { get; set; }
            public string gender { get; set; }
            public string graduationYear { get; set; }
            public string loginId { get; set; }
            public string webAccess { get; set; }
            public List<StudentContact> StudentContacts { get; set; }
            public string recordStatus { get; set; }
            public string homeLanguageCode { get; set; }
            public string curriculumCode { get; set; }
            public string curriculum { get; set; }
            public string houseTeamCode { get; set; }
            public string email { get; set; }
            public string generation { get; set; }
        }

        /// <summary>
        /// One school assignment of a staff member. Staff writes a row only when this entry and the
        /// staff record are both active, and isTeacher picks the role cell.
        /// </summary>
        public class StaffSchool
        {
            public string uniqueSchoolId { get; set; }
            public string staffName { get; set; }
            public string staffInitials { get; set; }
            public string departmentCode { get; set; }
            public string isAdvisor { get; set; }
            public string isPrimaryBuilding { get; set; }
            public string isTeacher { get; set; }
            public string recordStatus { get; set; }
        }

        /// <summary>
        /// The Terms export writes a year row and then one row per term and marking period of each
        /// active calendar. Schedule reads uniqueSchoolId and endDate to date open enrollments.
        /// </summary>
        public class Calendar
        {
            public string uniqueId { get; set; }
            public string calendarId { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string uniqueSchoolId { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
            public List<Term> Terms { get; set; }
            public List<MarkingPeriod> MarkingPeriods { get; set; }
            public string recordStatus { get; set; }
        }

        public class Term
        {
            public string term { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
            public string sourcedId { get; set; }
            public string type { get; set; }
            public string href { get; set; }
        }

        public class Counselor
        {
            public string uniqueStaffId { get; set; }
        }

        /// <summary>
        /// Next-year placement of a student, keyed by uniqueStudentId. Students reads
        /// uniqueSchoolId through the org map, and reads gradeCode as is.
        /// </summary>
        public class StudentNextYear
        {
            public string uniqueStudentId { get; set; }
            public string oneRosterUserId { get; set; }
            public string uniqueSchoolId { get; set; }
            public string uniqueHomeSchoolId { get; set; }
            public string schoolYear { get; set; }
            public string gradeCode { get; set; }
            public List<Counselor> Counselor { get; set; }
            public string recordStatus { get; set; }
            public string uniquePrimaryHomeroomId { get; set; }
            public string uniqueSecondaryHomeroomId { get; set; }
            public string houseTeamCode { get; set; }

        }

        public class MarkingPeriod
        {
            public string markingPeriod { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
            public string term { get; set; }
        }

        public class Orgs
        {
            public string sourcedId { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// dateLastModified is the only DateTime among these classes. A value Json.NET cannot read
        /// as a date fails the whole page, and sendRequest wraps that failure.
        /// </summary>
        public class Course
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public DateTime dateLastModified { get; set; }
            public string title { get; set; }
            public string courseCode { get; set; }
            public Orgs org { get; set; }
            public List<string> subjects { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        public class MeetDay
        {
            public string cycleDay { get; set; }
        }

        public class MeetMarkingPeriod
        {
            public string markingPeriod { get; set; }
        }

        /// <summary>
        /// A section with its staff. Sections reads uniqueId, courseId, the period range and
        /// roomId, and only uniqueStaffid from each entry in Staffs.
        /// </summary>
        public class CourseSection
        {
            public string uniqueId { get; set; }
            public string uniqueSchoolId { get; set; }
            public string uniqueCourseId { get; set; }
            public string courseId { get; set; }
            public string courseSectionId { get; set; }
            public string courseSectionSession { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string description { get; set; }
            public string credit { get; set; }
            public string startPeriod { get; set; }
            public List<Staff> Staffs { get; set; }
            public string endPeriod { get; set; }
            public string roomId { get; set; }
            public string studyHall { get; set; }
            public string takeAttendance { get; set; }
            public string receiveMark { get; set; }
            public List<MeetDay> MeetDays { get; set; }
            public List<MeetMarkingPeriod> MeetMarkingPeriods { get; set; }
            public string recordStatus { get; set; }
            public string departmentCode { get; set; }
        }

        /// <summary>
        /// Used in two places: as full staff records with StaffSchools for the Staff export, and
        /// inside CourseSection.Staffs, where only uniqueStaffid is read.
        /// </summary>
        public class Staff
        {
            public string uniqueId { get; set; }
            public string uniqueStaffid { get; set; }
            public string staffId { get; set; }
            public string oneRosterUserId { get; set; }
            public string firstName { get; set; }
            public string middleName { get; set; }
            public string lastName { get; set; }
            public string staffName { get; set; }
            public string email { get; set; }
            public string loginId { get; set; }
            public string birthDate { get; set; }
            public string gender { get; set; }
            public string title { get; set; }
            public string employeeId { get; set; }
            public string fedRaceEthnic { get; set; }
            public string stateReportId { get; set; }
            public string SSN { get; set; }
            public List<StaffSchool> StaffSchools { get; set; }
            public string recordStatus { get; set; }
        }

        /// <summary>
        /// Attendance code keyed by uniqueId. The attendance exports write attendanceCode as the
        /// category and attendanceDescription as the description.
        /// </summary>
        public class AttendanceCode
        {
            public string uniqueId { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string attendanceCode { get; set; }
            public string attendanceDescription { get; set; }
            public string useDismissTime { get; set; }
            public string useArriveTime { get; set; }
            public List<School> Schools { get; set; }
        }
        public class AttendanceValue
        {
            public string attendanceCodeUniqueId { get; set; }
            public string attendanceSequence { get; set; }
            public string arriveTime { get; set; }
        }

        /// <summary>
        /// One student's attendance for one date and period. Each entry in AttendanceValues refers
        /// to a code by attendanceCodeUniqueId.
        /// </summary>
        public class StudentAttendanceByPeriod
        {
            public string uniqueId { get; set; }
            public string uniqueStudentId { get; set; }
            public string oneRosterUserId { get; set; }
            public string uniqueSchoolId { get; set; }
            public string schoolYear { get; set; }
            public string summerSchool { get; set; }
            public string attendanceDate { get; set; }
            public string attendancePeriod { get; set; }
            public List<AttendanceValue> AttendanceValues { get; set; }

        }

        /// <summary>
        /// One student in one section. Schedule reads uniqueCourseSectionId and uniqueStudentId to
        /// build its rows.
        /// </summary>
        public class CourseSectionRoster
        {
            public string uniqueId { get; set; }
            public string uniqueCourseSectionId { get; set; }
            public string uniqueStudentId { get; set; }
            public string oneRosterUserId { get; set; }
            public string recordStatus { get; set; }
        }

        public class TravelDetail
        {
            public string transportationCode { get; set; }
            public string travelTrip { get; set; }
            public string travelSegment { get; set; }
            public string busNumber { get; set; }
            public string onSunday { get; set; }
            public string onMonday { get; set; }
            public string onTuesday { get; set; }
            public string onWednesday { get; set; }
            public string onThursday { get; set; }
            public string onFriday { get; set; }
            public string onSaturday { get; set; }
            public string busStopDescription { get; set; }
            public string busRoute { get; set; }
            public string busStopNumber { get; set; }
            public string busStopTime { get; set; }
        }
        /// <summary>
        /// travelDirection picks AM or PM for every detail in TravelDetails, and uniqueStudentId
        /// links the record to a student.
        /// </summary>
        public class StudentTransportation
        {
            public string uniqueId { get; set; }
            public string uniqueStudentId { get; set; }
            public string travelDirection { get; set; }
            public List<TravelDetail> TravelDetails { get; set; }
        }

        /// <summary>
        /// Only sourcedId and school.sourcedId are read, to link a line item to its school.
        /// </summary>
        public class Class
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            public string title { get; set; }
            public string classCode { get; set; }
            public string location { get; set; }
            public School school { get; set; }
            public Course course { get; set; }
            public List<Term> terms { get; set; }
            public List<string> subjects { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        public class Category
        {
            public string sourcedId { get; set; }
            public string href { get; set; }
            public string type { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            public string title { get; set; }
        }

        public class GradingPeriod
        {
            public string sourcedId { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// max fills the possible column and is parsed by Convert.ToDecimal in Assignment Scores.
        /// min is not read by the exports.
        /// </summary>
        public class ResultValue
        {
            public string max { get; set; }
            public string min { get; set; }
        }

        public class LineItem
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            public string title { get; set; }
            public string dueDate { get; set; }
            public string description { get; set; }
            public string assignDate { get; set; }
            public Class @class { get; set; }
            public GradingPeriod gradingPeriod { get; set; }
            public Category category { get; set; }
            public ResultValue resultValue { get; set; }
        }

        /// <summary>
        /// Reference form of a line item inside Result, holding only the id. It is a separate type
        /// from the full LineItem, which the exports look up by this sourcedId.
        /// </summary>
        public class Lineitem
        {
            public string sourcedId { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// A student's score on one line item. The lineitem and student ids link it to the line
        /// item map and the student map, and score stays a string until Assignment Scores parses
        /// it.
        /// </summary>
        public class Result
        {
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            public Lineitem lineitem { get; set; }
            public Student student { get; set; }
            public string score { get; set; }
            public string resultStatus { get; set; }
        }
        /// <summary>
        /// Response envelope. Json.NET fills the list property that matches the response's
        /// top-level key and leaves the others null, which is how sendRequest finds the data. A new
        /// endpoint needs a matching list property here, or its items are dropped.
        /// </summary>
        public class RootObject
        {
            public List<School> Schools { get; set; }
            public List<District> Districts { get; set; }
            public List<Student> Students { get; set; }
            public List<Staff> Staffs { get; set; }
            public List<AttendanceCode> AttendanceCodes { get; set; }
            public List<StudentSummary> StudentSummaries { get; set; }
            public List<Calendar> Calendars { get; set; }
            public List<Course> courses { get; set; }
            public List<CourseSection> CourseSections { get; set; }
            public List<CourseSectionRoster> CourseSectionRosters { get; set; }
            public List<StudentAttendanceByPeriod> StudentAttendanceByPeriods { get; set; }
            public List<StudentTransportation> StudentTransportations { get; set; }
            public List<StudentNextYear> StudentNextYears { get; set; }
            public List<LineItem> lineItems { get; set; }
            public List<Class> classes { get; set; }
            public List<Category> categories { get; set; }
            public List<Result> results { get; set; }
        }

    }
}
