/*
 * Runs one command of the module from the command line against a data file, which is loaded into
 * Store.Current and written back to the same path at the end. Main opens a transaction on
 * WorkContext.Current.Head, lets Run dispatch on the command name, then commits on success or
 * rolls back and prints the error. Each case in Run parses its own positional arguments, calls the
 * module and prints what it produced, often by listing the files the call wrote under a directory.
 * ReadDocInfo and the Print helpers are shared by the cases; ReadDocInfo accepts either a folder
 * holding DocInfo.xml or a direct file path.
 */
using System;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Email;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo.Sev.Sync;

namespace Sev.Example
{
    /// <summary>
    /// Does the host's part: loads the data file, runs one command through the module inside the
    /// host's transaction, commits, prints the result and saves the data file back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 when the data file or command is missing, 1 when the command threw, and 0
        /// on success.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DATA.xml COMMAND [ARGS...]");
                return 2;
            }
            // The store is loaded before the try block, so a failing load ends the program before
            // Save in the finally block can be reached.
            Store.Current = Store.Load(args[0]);
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                // Everything after the command goes to Run; for "DATA.xml export doc:5 out", Run
                // gets "export" and ["doc:5", "out"].
                Run(args[1], args.Skip(2).ToArray());
                head.Commit();
            }
            catch (Exception ex)
            {
                head.Rollback();
                // Only SevLogicException adds its Code to the printed message; any other exception
                // prints its Message alone.
                Console.WriteLine("error: " + ex.Message + (ex is SevLogicException sev ? " (code " + sev.Code + ")" : ""));
                return 1;
            }
            finally
            {
                // Save sits in the finally block, so the data file is written after a commit,
                // after a rollback, and also when the catch block has already chosen exit code 1.
                Store.Current.Save(args[0]);
            }
            return 0;
        }

        /// <summary>
        /// Each case reads its arguments by position, so a missing one throws inside Main's try
        /// block and ends in a rollback with exit code 1, as an unknown command does.
        /// </summary>
        public static void Run(string command, string[] args)
        {
            switch (command)
            {
                case "participants":
                    foreach (var p in ParticipantHelper.Participants())
                        Console.WriteLine($"{p.ISN_LCLASSIF}\t{p.DUE_ORGANIZ}\t{p.CLASSIF_NAME}");
                    break;
                case "collision":
                    var collisions = new SevCollisionHelper();
                    // The first argument is parsed as an int; ElementAtOrDefault passes null when
                    // the second is omitted.
                    Console.WriteLine("resolve type: " + collisions.Collision(int.Parse(args[0]), args.ElementAtOrDefault(1), false));
                    Console.Write(collisions.CollisionLog);
                    break;
                case "export":
                    // The argument has the form "prefix:ISN". Only the prefix "prj" exports a
                    // project, and any other prefix exports a card, so "doc:42" loads
                    // DOC_RC_Ref(42).
                    string[] what = args[0].Split(':');
                    var exporter = new ExportBuilder(new DocumentInfo(), "DocInfo.xml", 8);
                    if (what[0] == "prj") exporter.Export(new PRJ_RC_Ref(long.Parse(what[1])).Entity);
                    else exporter.Export(new DOC_RC_Ref(long.Parse(what[1])).Entity);
                    // The entity is exported first, then the file contents are written into the
                    // folder and the passport is saved beside them, so PrintFiles lists both.
                    Directory.CreateDirectory(args[1]);
                    exporter.ExportFileContents(args[1]);
                    exporter.Save(args[1], SevSerializer.DocInfoSerializer);
                    PrintFiles(args[1]);
                    break;
                case "doc-claims":
                    var docHelper = new DOC_RC_Helper { DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(long.Parse(args[0]))) };
                    var claims = ClaimHelper.GetClaimList(docHelper);
                    string claimsRoot = Path.Combine(SevConfigHelper.GetDirectory(), "Claims");
                    // Files already under Claims are captured before SendClaim, so PrintFiles
                    // shows only the new ones; without the folder, the empty snapshot lets every
                    // file be listed.
                    var earlier = Directory.Exists(claimsRoot) ? Directory.GetFiles(claimsRoot, "*", SearchOption.AllDirectories) : new string[0];
                    ClaimHelper.SendClaim(claims, docHelper);
                    PrintFiles(claimsRoot, earlier);
                    break;
                case "prj-claims":
                    var prjHelper = new PRJ_RC_Helper { PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>(new PRJ_RC_Ref(long.Parse(args[0]))) };
                    foreach (var claim in ClaimHelper.GetClaimList(prjHelper))
                        Console.WriteLine(claim.ToXML());
                    break;
                case "receive-rule":
                    var passport = ReadDocInfo(args[0]);
                    var rule = RuleHelper.ReceiveDocumentRule(new SEV_PARTICIPANT_Ref(long.Parse(args[1])), passport,
                        ClassifHelper.GetDepartmentLinkFromOrganization(args[2]), (int)SevOutService.ServiceType.ReceiveDocument, out var notFound);
                    Console.WriteLine(rule == null ? "no rule" : $"rule {rule.ISN_LCLASSIF}\t{rule.CLASSIF_NAME}");
                    foreach (var contact in notFound)
                        Console.WriteLine("addressee not found: " + (contact.OfficialPerson?.FIO ?? contact.Department?.Name ?? contact.Organization?.ShortName));
                    break;
                case "send-sync":
                    string claimsDir = Path.Combine(SevConfigHelper.GetDirectory(), "Claims");
                    // Only top-level *.sync files are captured, matching the listing after the
                    // call, so that listing shows only the sync files this send wrote.
                    var before = Directory.Exists(claimsDir) ? Directory.GetFiles(claimsDir, "*.sync") : new string[0];
                    SyncHelper.SendDepartmentsSyncInfo(args[0], args.Skip(1).ToList());
                    foreach (string path in Directory.GetFiles(claimsDir, "*.sync").Except(before))
                        Console.WriteLine(path);
                    break;
                case "sync-info":
                    // Arguments: sender organization DUE, recipient organization DUE, and the
                    // output folder where SyncInfo.xml is expected.
                    var builder = new SyncInfoBuilder(new ORGANIZ_CL_Ref(args[0]).Entity);
                    builder.AppendSenderSyncContacts();
                    builder.SetRecipient(new ORGANIZ_CL_Ref(args[1]));
                    Directory.CreateDirectory(args[2]);
                    builder.Export(args[2]);
                    Console.WriteLine(Path.Combine(args[2], "SyncInfo.xml"));
                    break;
                case "apply-sync":
                    var info = XmlSerializationHelper.DeserializeFromFile<SyncInfo>(args[0]);
                    var update = new SyncUpdateHelper(info);
                    string report = update.Update().SerializeToXml();
                    // The sync date is stored only after Update has returned without throwing,
                    // using the time from the incoming header and not the local clock, and it is
                    // read back below to show what was kept.
                    SyncHelper.SaveSyncDate(update.ParticipantIsn, info.Header.Time);
                    // GetFullPath turns a bare file name into a full path, so GetDirectoryName
                    // yields the working folder and not an empty string.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "SyncReport.xml"), report);
                    Console.WriteLine(report);
                    Console.WriteLine("last sync date: " + SyncHelper.LoadLastSyncDate(update.ParticipantIsn));
                    break;
                case "doc-message":
                    var docClaim = File.ReadAllText(args[0]).DeserializeFromXml<Claim>();
                    PrintMessage(DocumentMessageHelper.MakeDocumentMessage(docClaim, args[1]));
                    break;
                case "prj-message":
                    var prjClaim = File.ReadAllText(args[0]).DeserializeFromXml<ProjectClaim>();
                    PrintMessage(DocumentMessageHelper.MakeProjectMessage(prjClaim, args[1]));
                    break;
                case "mark-doc-sent":
                    DocumentMessageHelper.MarkSendDocumentResult(File.ReadAllText(args[0]).DeserializeFromXml<Claim>(), args[1], args.ElementAtOrDefault(2));
                    break;
                case "mark-prj-sent":
                    DocumentMessageHelper.MarkSendProjectResult(File.ReadAllText(args[0]).DeserializeFromXml<ProjectClaim>(), args[1], args.ElementAtOrDefault(2));
                    break;
                case "register-doc":
                    // The sixth argument is optional and passes null when absent. The card is then
                    // found through the UID of the passport's single main document; Single throws
                    // if there are none or several, which rolls the registration back.
                    DocumentMessageHelper.RegisterDocument(args[0], args[1], File.ReadAllText(args[2]), args[3], args[4], args.Length > 5 ? int.Parse(args[5]) : null);
                    var registered = AssociationHelper.DocRef(ReadDocInfo(args[0]).DocumentList.Document.Single(d => d.MainDocument).UID).Entity;
                    Console.WriteLine($"card {registered.ISN_DOC}\t{registered.FREE_NUM}");
                    break;
                case "register-prj":
                    DocumentMessageHelper.RegisterProject(args[0], args[1], File.ReadAllText(args[2]), args[3], args[4]);
                    // Projects are matched by the main document's VersionUID, whereas cards are
                    // matched by its UID.
                    var registeredProject = AssociationHelper.PrjRef(ReadDocInfo(args[0]).DocumentList.Document.Single(d => d.MainDocument).VersionUID).Entity;
                    Console.WriteLine($"project {registeredProject.ISN_PRJ}\t{registeredProject.FREE_NUM}");
                    break;
                case "update-doc":
                    // Passing "-" as the third argument sends null in place of the file text.
                    Console.WriteLine(DocumentMessageHelper.UpdateDocument(args[0], args[1], args[2] == "-" ? null : File.ReadAllText(args[2]), args[3], args[4],
                        long.Parse(args[5]), args.Length > 6 ? int.Parse(args[6]) : null).SerializeToXml());
                    break;
                case "update-prj":
                    Console.WriteLine(DocumentMessageHelper.UpdateProject(args[0], args[1] == "-" ? null : File.ReadAllText(args[1]), args[2], args[3],
                        long.Parse(args[4]), args.Length > 5 ? int.Parse(args[5]) : null).SerializeToXml());
                    break;
                case "import":
                    // Import collects its changes in the request context, and they are saved
                    // explicitly, so the Proposed list below can show the numbers of the new cards
                    // and projects.
                    var request = new RequestContextBase();
                    var importer = new ImportBuilder(request)
                    {
                        Passport = ReadDocInfo(args[0]),
                        GetResourceContent = name => File.Exists(Path.Combine(args[0], name)) ? Path.Combine(args[0], name) : null,
                    };
                    importer.Import();
                    request.Changes.Save();
                    foreach (var card in request.Changes.Proposed.OfType<DOC_RC_Entity>())
                        Console.WriteLine($"card {card.ISN_DOC}\t{card.FREE_NUM}");
                    foreach (var project in request.Changes.Proposed.OfType<PRJ_RC_Entity>())
                        Console.WriteLine($"project {project.ISN_PRJ}\t{project.FREE_NUM}");
                    Console.Write(importer.GetCollisionLog());
                    break;
                case "reception":
                    PrintReports(ReportMessageHelper.MakeReception(ReadDocInfo(args[0]), new ORGANIZ_CL_Ref(args[1]).Entity));
                    break;
                case "failure":
                    PrintReports(ReportMessageHelper.MakeFailure(ReadDocInfo(args[0]), new ORGANIZ_CL_Ref(args[1]).Entity, new Failure { Text = args[2] }, null));
                    break;
                case "ui-send-failure":
                    PrintNew(Path.Combine(SevConfigHelper.GetDirectory(), "Out"), () => new UIServiceOperations().SendFailure(new RequestContextBase(), args[0], args[1]));
                    break;
                case "mark-status":
                    // The status is stamped with the local time of this run.
                    var mark = ReportMessageHelper.MarkDocumentSendStatus(ReadDocInfo(args[0]), bool.Parse(args[1]), DateTime.Now);
                    Console.WriteLine($"SEV_REPORT ISN_DOC={mark.ISN_DOC} EVENT={mark.ISN_REPORT_EVENT} INFO={mark.INFO} RETURN_ID={mark.RETURN_ID}");
                    break;
                case "doc-reports":
                    PrintReports(ReportMessageHelper.CreateReport(long.Parse(args[0]), args[1]));
                    break;
                case "prj-reports":
                    PrintReports(ReportMessageHelper.CreateProjectReport(long.Parse(args[0]), args[1], null));
                    break;
                case "editing-report":
                    string[] edited = args[0].Split(':');
                    // The rule's SCRIPT_CONFIG is read before PrintNew takes its snapshot, and it
                    // is deserialized as a project or a document report rule to match the prefix
                    // in args[0].
                    string ruleXml = new SEV_RULE_Ref(long.Parse(args[4])).Entity.SCRIPT_CONFIG;
                    PrintNew(Path.Combine(SevConfigHelper.GetDirectory(), "Out"), () =>
                    {
                        if (edited[0] == "prj") ReportMessageHelper.CreateUpdateReport(new PRJ_RC_Ref(long.Parse(edited[1])).Entity, ReadDocInfo(args[1]), new ORGANIZ_CL_Ref(args[2]),
                            new SEV_PARTICIPANT_Ref(long.Parse(args[3])), ruleXml.DeserializeFromXml<SendProjectReportRule>().NotificationConfig);
                        else ReportMessageHelper.CreateUpdateReport(new DOC_RC_Ref(long.Parse(edited[1])).Entity, ReadDocInfo(args[1]), new ORGANIZ_CL_Ref(args[2]),
                            new SEV_PARTICIPANT_Ref(long.Parse(args[3])), ruleXml.DeserializeFromXml<SendReportRule>().NotificationConfig);
                    });
                    break;
                case "receive-report":
                    var docReport = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(args[0], "Report.xml"), SevSerializer.ReportInfoSerializer);
                    // The card is found through the UID of the report's InitialDoc and registered
                    // with Changes before ReceiveReport runs.
                    var reportDoc = new DOC_RC_Helper { DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(AssociationHelper.DocRef(docReport.Notification.InitialDoc.UID)) };
                    reportDoc.Changes.Put(reportDoc.DocRc);
                    // Warned lets a warning-coded exception through as a printed line, so the
                    // report is kept and the listings below still run.
                    Warned(() => ReportMessageHelper.ReceiveReport(reportDoc, args[0], File.ReadAllText(args[1]), args[2], args[3]));
                    PrintEvents(reportDoc.DocRc.ISN_DOC);
                    // The card is read again through a new reference, so the listing shows the
                    // REF_SEND rows as they are after the report was received.
                    foreach (var send in new DOC_RC_Ref(reportDoc.DocRc.ISN_DOC).Entity.REF_SEND_List)
                        Console.WriteLine($"REF_SEND {send.ISN_REF_SEND}\tREG_N={send.REG_N}\tREG_DATE={send.REG_DATE:dd.MM.yyyy}\tANSWER={send.ANSWER}");
                    // This lists every REPLY in the store that has a date, not only the replies of
                    // this card.
                    foreach (var reply in EntityHelper.Search(new Query<REPLY_Entity>()).Where(r => r.REPLY_DATE != null))
                        Console.WriteLine($"REPLY {reply.ISN_REPLY}\t{reply.REPLY_DATE:dd.MM.yyyy}\t{reply.REPLY_TEXT}");
                    break;
                case "receive-prj-report":
                    var prjReport = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(args[0], "Report.xml"), SevSerializer.ReportInfoSerializer);
                    var reportPrj = new PRJ_RC_Helper { PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>(AssociationHelper.PrjRef(prjReport.Notification.InitialDoc.VersionUID)) };
                    reportPrj.Changes.Put(reportPrj.PrjRc);
                    Warned(() => ReportMessageHelper.ReceiveProjectReport(reportPrj, args[0], File.ReadAllText(args[1]), args[2]));
                    PrintEvents(reportPrj.PrjRc.ISN_PRJ);
                    foreach (var visa in new PRJ_RC_Ref(reportPrj.PrjRc.ISN_PRJ).Entity.PRJ_VISA_SIGN_List)
                        Console.WriteLine($"PRJ_VISA_SIGN {visa.ISN_PRJ_VISA_SIGN}\tREP_DATE={visa.REP_DATE:dd.MM.yyyy}\tREP_TEXT={visa.REP_TEXT}");
                    break;
                case "ui-update-doc":
                    PrintNew(Path.Combine(SevConfigHelper.GetDirectory(), "Out"), () =>
                        Console.WriteLine(new UIServiceOperations().UpdateDocumentTyped(new RequestContextBase(), args[0], args[1]).SerializeToXml()));
                    break;
                case "email-update":
                    // The using block disposes the helper once Update has returned or thrown.
                    using (var emailUpdate = new EmailDocumentUpdateHelper(long.Parse(args[0]), long.Parse(args[1]), args[2], long.Parse(args[3])))
                        Console.WriteLine(emailUpdate.Update().SerializeToXml());
                    break;
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }

        /// <summary>Prints the message folder, its return id and the envelope the host would send it in.</summary>
        static void PrintMessage(string directory)
        {
            // The envelope is addressed to the participant behind the first recipient contact's
            // organization UID and named after the message folder.
            PrintFiles(directory);
            var passport = ReadDocInfo(directory);
            Console.WriteLine("return id: " + passport.Header.ReturnID);
            var participant = ParticipantHelper.ParticipantByUID(passport.Header.Recipient.Contact[0].Organization.UID);
            Console.WriteLine(DocumentMessageHelper.CreateEnvelope(participant.ISN_LCLASSIF, Path.GetFileName(directory), "Документ СЭВ").SerializeToXml());
        }

        /// <summary>
        /// A path that is a directory is read as its DocInfo.xml, and any other path is read as the
        /// passport file itself.
        /// </summary>
        static DocumentInfo ReadDocInfo(string path) =>
            (DocumentInfo)XmlSerializationHelper.DeserializeFromXml(File.ReadAllText(Directory.Exists(path) ? Path.Combine(path, "DocInfo.xml") : path), SevSerializer.DocInfoSerializer);

        /// <summary>Prints the report folders written and their files.</summary>
        static void PrintReports(System.Collections.Generic.List<string> directories)
        {
            foreach (string directory in directories)
                PrintFiles(directory);
        }

        /// <summary>Runs a call that writes under a directory and prints the files it added.</summary>
        static void PrintNew(string directory, Action call)
        {
            // The directory is created first, so the snapshot works on a first run when it doesn't
            // exist yet.
            Directory.CreateDirectory(directory);
            var before = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            call();
            // New files are told apart by path, so a file that existed before and was overwritten
            // by the call is not listed.
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Except(before).OrderBy(f => f))
                Console.WriteLine($"{file}\t{new FileInfo(file).Length}");
        }

        /// <summary>A logic exception with code -1 is the host's warning: the report is saved.</summary>
        static void Warned(Action call)
        {
            // Exceptions with any other code, and all other exception types, propagate to Main and
            // cause a rollback.
            try { call(); }
            catch (SevLogicException warning) when (warning.Code == (int)SevLogicExceptionType.Warning) { Console.WriteLine("warning: " + warning.Message); }
        }

        /// <summary>
        /// This matches SEV_REPORT rows on ISN_DOC; for projects the caller passes ISN_PRJ.
        /// </summary>
        static void PrintEvents(long isn)
        {
            foreach (var ev in EntityHelper.Search(new Query<SEV_REPORT_Entity>()).Where(r => r.ISN_DOC == isn))
                Console.WriteLine($"SEV_REPORT {ev.ISN_REPORT_EVENT}\t{ev.EVENT_DATE:dd.MM.yyyy HH:mm}\t{ev.INFO}");
        }

        /// <summary>
        /// A null except list excludes nothing; paths are sorted and printed with their size in
        /// bytes.
        /// </summary>
        static void PrintFiles(string directory, string[] except = null)
        {
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Except(except ?? new string[0]).OrderBy(f => f))
                Console.WriteLine($"{file}\t{new FileInfo(file).Length}");
        }
    }
}
