// The stand-in's JSA calls, as 001_SafetyJSA/src/Services/RestService.cs makes them: topics, bank, tasks, hazards, controls, PPE, training, chemicals, photos,
// attendees and signatures, users, the report (preview page and mailed report), ads and safety docs. Every call is scoped to
// the session's account; bank JSAs and the shared catalogues (account 0) are read-only to all accounts.
using System.Text;
using System.Text.Json.Nodes;

namespace JsaServer;

public partial class Api
{
    void AddJsaHandlers()
    {
        var h = handlers;
        h["GetJSATopics"] = GetTopics; h["CreateJSATopic"] = r => SaveTopic(r, false); h["CreateJSATopicFromBank"] = r => SaveTopic(r, true);
        h["DeleteJSATopic"] = r => { DeleteTopic(r, Own(r, r.I("jsaTopicId"))); return Ok; };
        h["CloneJSATopic"] = CloneTopic; h["RequestApproval"] = RequestApproval; h["PreviewJSAReport"] = Preview; h["EmailJSAReportNew"] = EmailReport;
        h["GetJSABankGroups"] = r => J(new[] { new { g = "0", gn = "All JSAs" } }.Concat(r.Db.BankGroups.Select(x => new { g = x.Id.ToString(), gn = x.Name })));
        h["GetJSABankTopicsByGroup"] = r => J(r.Db.Topics.Where(t => t.Type == 2 && t.AccountId == 0 && (r.I("jsaBankGroupId") == 0 || t.BankGroupId == r.I("jsaBankGroupId"))
            && Has(t.Name, r["searchText"])).OrderBy(t => t.Name).Select(TopicJson));
        h["GetJSATasks"] = GetTasks; h["UpdateJSATask"] = SaveTask; h["DeleteJSATask"] = DeleteTask; h["UpdateJSATaskNumber"] = MoveTask;
        h["GetJSATaskHazards"] = GetTaskHazards; h["UpdateJSATaskHazard"] = SaveTaskHazard; h["DeleteJSATaskHazard"] = DeleteTaskHazard;
        h["AddJSAHazard"] = r => AddCatalogue(r, r.Db.Hazards, r.Me.AddHazards, r["hazardName"]);
        h["GetJSATaskHazardControls"] = GetControls; h["UpdateJSATaskHazardControl"] = SaveControl;
        h["DeleteJSATaskHazardControl"] = r => { r.Db.TaskControls.Remove(TaskControl(r, Own(r, r.I("jsaTopicId")).Id, r.I("taskHazardControlId"))); return Ok; };
        h["AddJSAControl"] = r => AddCatalogue(r, r.Db.Controls, r.Me.AddControls, r["controlName"]);
        h["GetJSAPPE"] = r => GetTopicItems(r, r.Db.Ppe, r.Db.TopicPpe, "reqPPEId", "topicReqPPEId");
        h["UpdateJSAPPE"] = r => SaveTopicItem(r, r.Db.Ppe, r.Db.TopicPpe, "reqPPEId", "topicReqPPEId");
        h["DeleteJSAPPE"] = r => DeleteTopicItem(r, r.Db.TopicPpe, "topicReqPPEId");
        h["GetJSATraining"] = r => GetTopicItems(r, r.Db.Training, r.Db.TopicTraining, "reqTrainingId", "topicReqTrainingId");
        h["UpdateJSATraining"] = r => SaveTopicItem(r, r.Db.Training, r.Db.TopicTraining, "reqTrainingId", "topicReqTrainingId");
        h["DeleteJSATraining"] = r => DeleteTopicItem(r, r.Db.TopicTraining, "topicReqTrainingId");
        h["GetJSAChemical"] = r => J(Visible(r, r.I("jsaTopicId")) is { } t ? r.Db.TopicChemicals.Where(x => x.ParentId == t.Id)
            .Select(x => new { chemicalId = x.ItemId.ToString(), name = x.Name, hazard = x.Desc, topicChemicalId = x.Id.ToString() }) : []);
        h["GetJSAChemicals"] = r => J(r.Db.Chemicals.Where(x => Mine(r, x) && Has(x.Name, r["filter"])).OrderBy(x => x.Name).Select(x => new { chemicalId = x.Id, name = x.Name, hazard = x.Desc }));
        h["UpdateJSAChemical"] = AddChemical; h["DeleteJSAChemical"] = r => DeleteTopicItem(r, r.Db.TopicChemicals, "topicChemicalId");
        h["GetJSAPhotos"] = r => J(Visible(r, r.I("jsaTopicId")) is { } t ? r.Db.Photos.Where(x => x.TopicId == t.Id).OrderBy(x => x.Id)
            .Select(x => new { pictureId = x.Id, taskId = x.TaskId, file = r.Url(x.File), name = Path.GetFileName(x.File), desc = x.Desc }) : []);
        h["FileUpload"] = UploadPhoto; h["DeleteJSAPhoto"] = DeletePhoto; h["SignatureAndPhotoFileUpload"] = UploadSignatureOrPicture;
        h["DeletePhoto"] = r => { var t = Own(r, r.I("jsaTopicId")); r.Store.Remove(t.Picture); t.Picture = ""; return Ok; };
        h["GetJSAUsersGroups"] = r => J(r.Db.Groups.Where(g => g.AccountId == r.Acct.Id && (r["jsaUserId"] == "0" || r.Me.Admin || r.Me.Groups.Contains(g.Id)))
            .Select(g => new { g = g.Id, gn = g.Name }));
        h["GetJSAUsersForGroups"] = GetTopicCandidates; h["GetJSAUsersForGroupsBySearch"] = GetTopicCandidates; h["UpdateJSATopicUsers"] = SaveAttendees;
        h["GetJSATopicUsers"] = r => J(Visible(r, r.I("jsaTopicId")) is { } t ? r.Db.Attendees.Where(x => x.TopicId == t.Id).Select(x => r.Db.Users.First(u => u.Id == x.UserId))
            .OrderBy(u => u.Last).ThenBy(u => u.First).Select(u => new { u = u.Id.ToString(), f = u.First, l = u.Last, s = r.Url(Sig(r, t.Id, u.Id)) }) : []);
        h["DeleteJSATopicUsersSignature"] = r => { var a = AttendeeOf(r, Own(r, r.I("jsaTopicId")).Id, r.I("jsaUserId")); r.Store.Remove(a.Sig); a.Sig = ""; return Ok; };
        h["GetJSAUsers"] = r => J(Users(r).Where(u => (r["authorFlag"] != "Y" || u.Username != null) && Has(u.First + " " + u.Last, r["searchText"]))
            .Select(u => new { u = u.Id.ToString(), f = u.First, l = u.Last, e = u.Email, ug = string.Join(",", u.Groups) }));
        h["UpdateJSAUser"] = SaveUser; h["DeleteJSAUser"] = DeleteUser;
        h["GetAds"] = r => J(r.Db.Ads.OrderBy(x => x.Position).Select(x => new { x.Position, ImageUrl = r.Url(x.Image), ActionUrl = r.Url(x.Action) }));
        h["GetActiveSafetyDocs"] = r => J(r.Db.Docs.Where(x => x.AccountId == r.I("accountId") && x.ProductId == r.I("productId"))
            .Select(x => new { id = x.Id, title = x.Title, description = x.Desc, url = r.Url(x.File) }));
    }

    static readonly string Ok = J("Success");
    static bool Has(string text, string search) => text.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
    static bool Mine(Req r, Item i) => i.AccountId == 0 || i.AccountId == r.Acct.Id;
    static Topic? Visible(Req r, int id) => r.Db.Topics.FirstOrDefault(t => t.Id == id && (t.AccountId == r.Acct.Id || t.Type == 2 && t.AccountId == 0));
    static Topic Own(Req r, int id) => r.Db.Topics.FirstOrDefault(t => t.Id == id && t.Type == 1 && t.AccountId == r.Acct.Id) ?? throw new Fail(404, "JSA not found");
    static JsaTask TaskOf(Req r, int topicId, int id) => r.Db.Tasks.FirstOrDefault(x => x.Id == id && x.TopicId == topicId) ?? throw new Fail(404, "Task not found");
    static Link TaskHazard(Req r, int topicId, int id) => r.Db.TaskHazards.FirstOrDefault(x => x.Id == id && r.Db.Tasks.Any(t => t.Id == x.ParentId && t.TopicId == topicId)) ?? throw new Fail(404, "Hazard not found");
    static Link TaskControl(Req r, int topicId, int id) => r.Db.TaskControls.FirstOrDefault(x => x.Id == id && r.Db.TaskHazards.Any(th => th.Id == x.ParentId && r.Db.Tasks.Any(t => t.Id == th.ParentId && t.TopicId == topicId))) ?? throw new Fail(404, "Control not found");
    static Item Catalogue(Req r, List<Item> list, int id) => list.FirstOrDefault(x => x.Id == id && Mine(r, x)) ?? throw new Fail(404, "Not in the catalogue");
    static IEnumerable<User> Users(Req r) => r.Db.Users.Where(u => u.AccountId == r.Acct.Id && !u.Deleted).OrderBy(u => u.Last).ThenBy(u => u.First);
    static Attendee AttendeeOf(Req r, int topicId, int userId) => r.Db.Attendees.FirstOrDefault(x => x.TopicId == topicId && x.UserId == userId) ?? throw new Fail(404, "Not an attendee");
    static string Sig(Req r, int topicId, int userId) => r.Db.Attendees.FirstOrDefault(x => x.TopicId == topicId && x.UserId == userId)?.Sig ?? "";

    static object TopicJson(Topic t) => new
    {
        topicId = t.Id, name = t.Name, number = t.Number, div = t.Div, proj = t.Proj, loc = t.Loc, changeDate = t.Changed.ToString("MM-dd-yyyy"), author = t.Author, company = t.Company,
        reportLayout = "0", headerLayout = "0", taskLayout = "0", footerLayout = "0", status = t.Status, pictureFile = t.Picture, approved = t.Approved, ra = t.Ra, al = t.Al,
        type = t.Type.ToString(), sections = Sections(t).Select(s => new { sectionId = s.Id, forcePageBreak = s.Break })
    };

    static IEnumerable<(int Id, string Break)> Sections(Topic t)
    {
        var breaks = t.PageBreaks.Split(',');
        return t.Sections.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((s, i) => (int.TryParse(s, out var id) ? id : 0, i < breaks.Length ? breaks[i] : "N")).Where(s => s.Item1 > 0);
    }

    // ---- B: topics, bank, report ----

    static string GetTopics(Req r)
    {
        var id = r.I("jsaTopicId");
        if (id != 0) return J(Visible(r, id) is { } t ? new[] { TopicJson(t) } : []);
        return J(r.Db.Topics.Where(t => t.AccountId == r.Acct.Id && t.Type == 1 && (Has(t.Name, r["searchText"]) || Has(t.Number, r["searchText"]) || Has(t.Loc, r["searchText"])))
            .OrderByDescending(t => t.Changed).ThenByDescending(t => t.Id).Select(TopicJson));
    }

    /// <summary>B2 creates (tid 0) or updates a JSA; B3 creates one from the bank JSA tid with a copy of its parts. Answers the id.</summary>
    static string SaveTopic(Req r, bool fromBank)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(r["jsonObj"])?[0]; } catch (System.Text.Json.JsonException) { m = null; }
        if (m == null) throw new Fail(400, "Bad jsonObj");
        string F(string k) => m[k]?.ToString() ?? "";
        var tid = int.TryParse(F("tid"), out var v) ? v : 0;
        Topic t;
        if (tid != 0 && !fromBank) t = Own(r, tid);
        else
        {
            var bank = fromBank ? Visible(r, tid) is { Type: 2 } b ? b : throw new Fail(404, "Bank JSA not found") : null;
            if (bank != null && r.Acct.Id >= FreeFrom) throw new Fail(403, "The JSA Bank is not part of a free account");
            t = new Topic { Id = r.Db.Next(), AccountId = r.Acct.Id, Author = $"{r.Me.First} {r.Me.Last}", Company = r.Acct.Company, Ra = r.Acct.RequireApprovals, Al = r.Acct.ApprovalLevel,
                Approved = r.Acct.RequireApprovals == "Y" ? "N" : "Y" };
            r.Db.Topics.Add(t);
            if (bank != null) CopyParts(r, bank, t);
        }
        (t.Name, t.Number, t.Loc, t.Div, t.Proj, t.Sections, t.PageBreaks, t.Changed) = (F("name"), F("number"), F("loc"), F("div"), F("proj"), F("s"), F("fpb"), DateTime.Now);
        return t.Id.ToString();
    }

    /// <summary>Copies a topic's tasks, hazards, controls, PPE, training, chemicals, photos and header picture to another.</summary>
    static void CopyParts(Req r, Topic from, Topic to)
    {
        var db = r.Db;
        string Copy(string rel) => rel == "" ? "" : r.Store.Put(Path.GetFileName(Path.GetDirectoryName(rel))!, r.Store.Read(rel), Path.GetExtension(rel));
        var tasks = new Dictionary<int, int> { [0] = 0 };
        foreach (var task in db.Tasks.Where(x => x.TopicId == from.Id).ToList())
        {
            var nt = task with { Id = db.Next(), TopicId = to.Id };
            db.Tasks.Add(nt);
            tasks[task.Id] = nt.Id;
            foreach (var th in db.TaskHazards.Where(x => x.ParentId == task.Id).ToList())
            {
                var nth = th with { Id = db.Next(), ParentId = nt.Id };
                db.TaskHazards.Add(nth);
                db.TaskControls.AddRange(db.TaskControls.Where(x => x.ParentId == th.Id).ToList().Select(x => x with { Id = db.Next(), ParentId = nth.Id }));
            }
        }
        foreach (var list in new[] { db.TopicPpe, db.TopicTraining, db.TopicChemicals })
            list.AddRange(list.Where(x => x.ParentId == from.Id).ToList().Select(x => x with { Id = db.Next(), ParentId = to.Id }));
        db.Photos.AddRange(db.Photos.Where(x => x.TopicId == from.Id).ToList().Select(x => x with { Id = db.Next(), TopicId = to.Id, TaskId = tasks.GetValueOrDefault(x.TaskId), File = Copy(x.File) }));
        to.Picture = Copy(from.Picture);
    }

    static void DeleteTopic(Req r, Topic t)
    {
        foreach (var task in r.Db.Tasks.Where(x => x.TopicId == t.Id).ToList()) RemoveTask(r, task);
        foreach (var list in new[] { r.Db.TopicPpe, r.Db.TopicTraining, r.Db.TopicChemicals }) list.RemoveAll(x => x.ParentId == t.Id);
        foreach (var p in r.Db.Photos.Where(x => x.TopicId == t.Id)) r.Store.Remove(p.File);
        foreach (var a in r.Db.Attendees.Where(x => x.TopicId == t.Id)) r.Store.Remove(a.Sig);
        r.Db.Photos.RemoveAll(x => x.TopicId == t.Id);
        r.Db.Attendees.RemoveAll(x => x.TopicId == t.Id);
        r.Store.Remove(t.Picture);
        r.Db.Topics.Remove(t);
    }

    static string CloneTopic(Req r)
    {
        var from = Own(r, r.I("jsaTopicId"));
        var to = new Topic
        {
            Id = r.Db.Next(), AccountId = from.AccountId, Name = "Copy of " + from.Name, Number = from.Number, Div = from.Div, Proj = from.Proj, Loc = from.Loc, Author = $"{r.Me.First} {r.Me.Last}",
            Company = from.Company, Ra = r.Acct.RequireApprovals, Al = r.Acct.ApprovalLevel, Approved = r.Acct.RequireApprovals == "Y" ? "N" : "Y", Sections = from.Sections, PageBreaks = from.PageBreaks, Changed = DateTime.Now
        };
        r.Db.Topics.Add(to);
        CopyParts(r, from, to);
        return Ok;
    }

    string RequestApproval(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        (t.Status, t.Approved) = ("P", "N");
        var approvers = Users(r).Where(u => u.Admin && u.Username != null).Select(u => u.Email);
        store.Mail(string.Join(", ", approvers), $"Approval requested: {t.Name}", $"{r.Me.First} {r.Me.Last} asks you to approve JSA {t.Id} \"{t.Name}\".\nApprove: {r.Url($"approve/{t.Id}")}");
        return Ok;
    }

    /// <summary>The approver's act, done in the web portal, which the app does not have: the link in the request mail approves the JSA.</summary>
    public string Approve(int id)
    {
        lock (store)
        {
            var t = store.Db.Topics.FirstOrDefault(x => x.Id == id && x.Status == "P");
            if (t == null) return "No JSA awaits approval under this link.";
            (t.Status, t.Approved) = ("A", "Y");
            store.Save();
            return $"JSA {t.Id} \"{t.Name}\" is approved.";
        }
    }

    string Preview(Req r)
    {
        var t = Visible(r, r.I("topicId")) ?? throw new Fail(404, "JSA not found");
        var rel = r.Store.Put("reports", Encoding.UTF8.GetBytes(Html(Report(r, t, r["topicName"]))), ".html");
        return J(r.Url(rel));
    }

    string EmailReport(Req r)
    {
        var t = Visible(r, r.I("topicId")) ?? throw new Fail(404, "JSA not found");
        if (!r["email"].Contains('@')) throw new Fail(400, "No address");
        var lines = Report(r, t, r["topicName"]);
        var (name, bytes) = r["format"] == "1" ? ("report.doc", Encoding.UTF8.GetBytes(Html(lines))) : ("report.pdf", Pdf(lines.Where(x => x.Kind != "img").Select(x => x.Text)));
        store.Mail(r["email"], $"{r.Acct.DocTitle}: {t.Name}", $"{r.Me.First} {r.Me.Last} sent you the JSA \"{t.Name}\".", r["ccs"], name, bytes);
        return Ok;
    }

    /// <summary>The report as lines (h1, h2, p, img) in the topic's section order (all sections when none are set).</summary>
    static List<(string Kind, string Text)> Report(Req r, Topic t, string title)
    {
        var db = r.Db;
        var lines = new List<(string, string)> { ("h1", title == "" ? t.Name : title) };
        var sections = Sections(t).Select(s => s.Id).ToList();
        foreach (var s in sections.Count == 0 ? [1, 2, 3, 4, 5, 6, 7] : sections)
            switch (s)
            {
                case 1:
                    lines.Add(("p", $"JSA number: {t.Number}   Location: {t.Loc}   Division: {t.Div}   Project: {t.Proj}"));
                    lines.Add(("p", $"Company: {t.Company}   Author: {t.Author}   Last update: {t.Changed:MM-dd-yyyy}   Status: {(t.Approved == "Y" ? "approved" : t.Status == "P" ? "pending approval" : "not approved")}"));
                    if (t.Picture != "") lines.Add(("img", r.Url(t.Picture)));
                    break;
                case 2:
                    lines.Add(("h2", "Tasks, hazards and controls"));
                    foreach (var task in db.Tasks.Where(x => x.TopicId == t.Id).OrderBy(x => x.Number))
                    {
                        lines.Add(("p", $"{task.Number}. {task.Name}"));
                        foreach (var th in db.TaskHazards.Where(x => x.ParentId == task.Id))
                        {
                            lines.Add(("p", $"    Hazard: {db.Hazards.FirstOrDefault(x => x.Id == th.ItemId)?.Name} (risk {"-LMH"[Math.Clamp(th.Risk, 0, 3)]}) {th.Notes}"));
                            lines.AddRange(db.TaskControls.Where(x => x.ParentId == th.Id).Select(c => ("p", $"        Control: {db.Controls.FirstOrDefault(x => x.Id == c.ItemId)?.Name} {c.Notes}")));
                        }
                    }
                    break;
                case 3:
                    lines.Add(("h2", "PPE and training"));
                    lines.AddRange(db.TopicPpe.Where(x => x.ParentId == t.Id).Select(x => ("p", $"PPE: {db.Ppe.FirstOrDefault(p => p.Id == x.ItemId)?.Desc} {x.Notes}")));
                    lines.AddRange(db.TopicTraining.Where(x => x.ParentId == t.Id).Select(x => ("p", $"Training: {db.Training.FirstOrDefault(p => p.Id == x.ItemId)?.Desc} {x.Notes}")));
                    break;
                case 4:
                    lines.Add(("h2", "Chemicals"));
                    lines.AddRange(db.TopicChemicals.Where(x => x.ParentId == t.Id).Select(x => ("p", $"{x.Name}: {x.Desc}")));
                    break;
                case 5:
                    lines.Add(("h2", "Photos"));
                    foreach (var p in db.Photos.Where(x => x.TopicId == t.Id).OrderBy(x => x.Id)) { lines.Add(("img", r.Url(p.File))); lines.Add(("p", p.Desc)); }
                    break;
                case 6:
                    lines.Add(("h2", "Attendees"));
                    foreach (var a in db.Attendees.Where(x => x.TopicId == t.Id))
                    {
                        var u = db.Users.First(x => x.Id == a.UserId);
                        lines.Add(("p", $"{u.First} {u.Last}: {(a.Sig == "" ? "not signed" : "signed")}"));
                        if (a.Sig != "") lines.Add(("img", r.Url(a.Sig)));
                    }
                    break;
                case 7:
                    lines.Add(("p", $"{r.Acct.DocTitle}, printed {DateTime.Now:MM-dd-yyyy HH:mm}"));
                    break;
            }
        return lines;
    }

    static string Html(List<(string Kind, string Text)> lines) => "<html><head><meta charset=\"utf-8\"></head><body>" + string.Concat(lines.Select(x =>
        x.Kind == "img" ? $"<img src=\"{System.Net.WebUtility.HtmlEncode(x.Text)}\" style=\"max-width:320px\">" : $"<{x.Kind}>{System.Net.WebUtility.HtmlEncode(x.Text)}</{x.Kind}>")) + "</body></html>";

    /// <summary>A plain PDF of text lines: Helvetica 10pt, 60 lines a page.</summary>
    static byte[] Pdf(IEnumerable<string> lines)
    {
        var pages = lines.Chunk(60).ToList();
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        foreach (var page in pages)
        {
            var text = string.Concat(page.Select(l => "(" + new string(l.Select(c => c < 256 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* "));
            var content = $"BT /F1 10 Tf 12 TL 40 800 Td {text}ET";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
            objs.Add($"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream");
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Count} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objs.Count; i++) { offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString())); pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    // ---- C: tasks, hazards, controls ----

    /// <summary>One row per task x hazard x control (left joins), by task number; ids 0 where a task has no hazard or a hazard no control.</summary>
    static string GetTasks(Req r)
    {
        var t = Visible(r, r.I("jsaTopicId"));
        if (t == null) return "[]";
        var db = r.Db;
        var rows = new List<object>();
        foreach (var task in db.Tasks.Where(x => x.TopicId == t.Id).OrderBy(x => x.Number))
        {
            var hazards = db.TaskHazards.Where(x => x.ParentId == task.Id).OrderBy(x => x.Id).Select(x => (Link?)x).DefaultIfEmpty();
            foreach (var th in hazards)
            {
                var hazard = th == null ? null : db.Hazards.FirstOrDefault(x => x.Id == th.ItemId);
                var controls = th == null ? [null] : db.TaskControls.Where(x => x.ParentId == th.Id).OrderBy(x => x.Id).Select(x => (Link?)x).DefaultIfEmpty();
                foreach (var tc in controls)
                {
                    var control = tc == null ? null : db.Controls.FirstOrDefault(x => x.Id == tc.ItemId);
                    rows.Add(new
                    {
                        taskId = task.Id, taskName = task.Name, taskNumber = task.Number,
                        hazards = th == null ? null : hazard?.Name + (th.Notes == "" ? "" : "<br>" + th.Notes), taskHazardId = th?.Id.ToString(), hazardId = th?.ItemId ?? 0,
                        hazardRiskLevel = th?.Risk ?? 0, hazardSort = hazard?.Sort.ToString(), hazardNotes = th?.Notes,
                        controls = tc == null ? null : control?.Name + (tc.Notes == "" ? "" : "<br>" + tc.Notes), taskHazardControlId = tc?.Id.ToString(), controlId = tc?.ItemId ?? 0,
                        controlNotes = tc?.Notes, controlSort = control?.Sort.ToString()
                    });
                }
            }
        }
        return J(rows);
    }

    static string SaveTask(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var task = r.I("taskId") == 0 ? null : TaskOf(r, t.Id, r.I("taskId"));
        if (task == null) r.Db.Tasks.Add(task = new JsaTask { Id = r.Db.Next(), TopicId = t.Id });
        var number = r.I("taskNumber");
        task.Name = r["taskName"];
        task.Number = number != 0 ? number : task.Number != 0 ? task.Number : r.Db.Tasks.Where(x => x.TopicId == t.Id).Max(x => x.Number) + 1;
        t.Changed = DateTime.Now;
        return J(task.Id);
    }

    static void RemoveTask(Req r, JsaTask task)
    {
        var hazards = r.Db.TaskHazards.Where(x => x.ParentId == task.Id).Select(x => x.Id).ToHashSet();
        r.Db.TaskControls.RemoveAll(x => hazards.Contains(x.ParentId));
        r.Db.TaskHazards.RemoveAll(x => x.ParentId == task.Id);
        r.Db.Tasks.Remove(task);
        foreach (var p in r.Db.Photos.Where(x => x.TaskId == task.Id)) p.TaskId = 0;
    }

    static string DeleteTask(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        RemoveTask(r, TaskOf(r, t.Id, r.I("taskId")));
        var n = 0;
        foreach (var task in r.Db.Tasks.Where(x => x.TopicId == t.Id).OrderBy(x => x.Number)) task.Number = ++n;
        return Ok;
    }

    /// <summary>Moves a task to a number, swapping with the task that has it.</summary>
    static string MoveTask(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var task = TaskOf(r, t.Id, r.I("taskId"));
        var number = r.I("taskNumber");
        if (r.Db.Tasks.FirstOrDefault(x => x.TopicId == t.Id && x.Number == number) is { } other) other.Number = task.Number;
        task.Number = number;
        return Ok;
    }

    /// <summary>With a task: the hazard catalogue joined with the task's hazards (taskHazardId 0 = not attached). With 0/0: the catalogue.</summary>
    static string GetTaskHazards(Req r)
    {
        var catalogue = r.Db.Hazards.Where(x => Mine(r, x)).OrderBy(x => x.Name).ToList();
        if (r.I("jsaTopicId") == 0 && r.I("jsaTaskId") == 0) return J(catalogue.Select(x => new { hazardId = x.Id, hazardName = x.Name, hazardDesc = x.Desc }));
        var t = Visible(r, r.I("jsaTopicId"));
        var links = t == null ? [] : r.Db.TaskHazards.Where(x => x.ParentId == r.I("jsaTaskId") && r.Db.Tasks.Any(k => k.Id == x.ParentId && k.TopicId == t.Id)).ToList();
        return J(t == null ? [] : catalogue.SelectMany(x => links.Where(l => l.ItemId == x.Id).Select(l => (Link?)l).DefaultIfEmpty().Select(l => new
            { hazardId = x.Id.ToString(), hazardName = x.Name, hazardDesc = x.Desc, taskHazardId = l?.Id ?? 0, notes = l?.Notes ?? "", riskLevel = l?.Risk ?? 0 })));
    }

    static string SaveTaskHazard(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var task = TaskOf(r, t.Id, r.I("taskId"));
        var hazard = Catalogue(r, r.Db.Hazards, r.I("hazardId"));
        var link = r.I("taskHazardId") == 0 ? null : TaskHazard(r, t.Id, r.I("taskHazardId"));
        if (link == null) r.Db.TaskHazards.Add(link = new Link { Id = r.Db.Next() });
        (link.ParentId, link.ItemId, link.Notes, link.Risk) = (task.Id, hazard.Id, r["notes"], Math.Clamp(r.I("riskLevel"), 0, 3));
        t.Changed = DateTime.Now;
        return J(link.Id);
    }

    static string DeleteTaskHazard(Req r)
    {
        var link = TaskHazard(r, Own(r, r.I("jsaTopicId")).Id, r.I("taskHazardId"));
        r.Db.TaskControls.RemoveAll(x => x.ParentId == link.Id);
        r.Db.TaskHazards.Remove(link);
        return Ok;
    }

    static string AddCatalogue(Req r, List<Item> list, int allowed, string name)
    {
        if (allowed != 1) return J("Error: not allowed for this user");
        if (name.Trim() == "") return J("Error: a name is required");
        if (!list.Any(x => Mine(r, x) && Ci.Equals(x.Name, name.Trim()))) list.Add(new Item { Id = r.Db.Next(), AccountId = r.Acct.Id, Name = name.Trim(), Sort = list.Count + 1 });
        return Ok;
    }

    /// <summary>With a task hazard: the control catalogue joined with its controls, echoing jsaTaskHazardId in every row. With all 0: the catalogue.</summary>
    static string GetControls(Req r)
    {
        var catalogue = r.Db.Controls.Where(x => Mine(r, x)).OrderBy(x => x.Name).ToList();
        var thId = r.I("jsaTaskHazardId");
        if (r.I("jsaTopicId") == 0 && r.I("jsaTaskId") == 0 && thId == 0 && r.I("jsaHazardId") == 0) return J(catalogue.Select(x => new { controlId = x.Id, controlName = x.Name }));
        var t = Visible(r, r.I("jsaTopicId"));
        if (t == null) return "[]";
        var links = r.Db.TaskControls.Where(x => x.ParentId == thId && r.Db.TaskHazards.Any(h => h.Id == thId && r.Db.Tasks.Any(k => k.Id == h.ParentId && k.TopicId == t.Id))).ToList();
        return J(catalogue.SelectMany(x => links.Where(l => l.ItemId == x.Id).Select(l => (Link?)l).DefaultIfEmpty().Select(l => new
            { controlId = x.Id, controlName = x.Name, taskHazardControlId = l?.Id ?? 0, notes = l?.Notes ?? "", taskHazardId = thId })));
    }

    /// <summary>Links a control to a task hazard; the task comes from the task hazard, since the client sends taskId 0 (001_SafetyJSA/src/ViewModels/Tasks/AddEditControlsViewModel.cs).</summary>
    static string SaveControl(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var th = TaskHazard(r, t.Id, r.I("taskHazardId"));
        var control = Catalogue(r, r.Db.Controls, r.I("controlId"));
        var link = r.I("taskHazardControlId") == 0 ? null : TaskControl(r, t.Id, r.I("taskHazardControlId"));
        if (link == null) r.Db.TaskControls.Add(link = new Link { Id = r.Db.Next() });
        (link.ParentId, link.ItemId, link.Notes) = (th.Id, control.Id, r["notes"]);
        t.Changed = DateTime.Now;
        return Ok;
    }

    // ---- D: PPE, training, chemicals ----

    /// <summary>With a topic: the catalogue joined with the topic's choices (link id 0 = not chosen). With topic 0: the catalogue.</summary>
    static string GetTopicItems(Req r, List<Item> catalogue, List<Link> links, string idName, string linkName)
    {
        var items = catalogue.Where(x => Mine(r, x)).OrderBy(x => x.Sort).ThenBy(x => x.Desc).ToList();
        var training = idName == "reqTrainingId";
        if (r.I("jsaTopicId") == 0)
            return J(items.Select(x => new Dictionary<string, object> { [idName] = training ? x.Id.ToString() : x.Id, ["desc"] = x.Desc, ["sort"] = x.Sort }));
        var t = Visible(r, r.I("jsaTopicId"));
        if (t == null) return "[]";
        return J(items.Select(x =>
        {
            var l = links.FirstOrDefault(l => l.ParentId == t.Id && l.ItemId == x.Id);
            return new Dictionary<string, object> { [idName] = x.Id, [linkName] = l?.Id ?? 0, ["desc"] = x.Desc, ["notes"] = l?.Notes ?? "", ["sort"] = x.Sort };
        }));
    }

    static string SaveTopicItem(Req r, List<Item> catalogue, List<Link> links, string idName, string linkName)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var item = Catalogue(r, catalogue, r.I(idName));
        var link = links.FirstOrDefault(l => l.ParentId == t.Id && (r.I(linkName) != 0 ? l.Id == r.I(linkName) : l.ItemId == item.Id));
        if (link == null && r.I(linkName) != 0) throw new Fail(404, "Not found");
        if (link == null) links.Add(link = new Link { Id = r.Db.Next(), ParentId = t.Id });
        (link.ItemId, link.Notes) = (item.Id, r["notes"]);
        t.Changed = DateTime.Now;
        return Ok;
    }

    static string DeleteTopicItem(Req r, List<Link> links, string linkName)
    {
        var t = Own(r, r.I("jsaTopicId"));
        if (links.RemoveAll(l => l.ParentId == t.Id && l.Id == r.I(linkName)) == 0) throw new Fail(404, "Not found");
        t.Changed = DateTime.Now;
        return Ok;
    }

    static string AddChemical(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        var c = Catalogue(r, r.Db.Chemicals, r.I("chemicalId"));
        if (!r.Db.TopicChemicals.Any(x => x.ParentId == t.Id && x.ItemId == c.Id)) r.Db.TopicChemicals.Add(new Link { Id = r.Db.Next(), ParentId = t.Id, ItemId = c.Id, Name = c.Name, Desc = c.Desc });
        t.Changed = DateTime.Now;
        return Ok;
    }

    // ---- E: photos, header picture, signatures ----

    static byte[] Upload(Req r)
    {
        using var ms = new MemoryStream();
        (r.File ?? throw new Fail(400, "No file")).CopyTo(ms);
        return ms.Length == 0 ? throw new Fail(400, "Empty file") : ms.ToArray();
    }

    /// <summary>topicPictureId 0 adds a task photo and answers its id; otherwise it replaces that photo's file, task and description.</summary>
    static string UploadPhoto(Req r)
    {
        var t = Own(r, r.I("topicId"));
        var taskId = r.I("taskId") == 0 ? 0 : TaskOf(r, t.Id, r.I("taskId")).Id;
        var bytes = Upload(r);
        var id = r.I("topicPictureId");
        var old = id == 0 ? null : r.Db.Photos.FirstOrDefault(x => x.Id == id && x.TopicId == t.Id) ?? throw new Fail(404, "Photo not found");
        if (old != null) { r.Store.Remove(old.File); r.Db.Photos.Remove(old); }
        var photo = new Photo { Id = old?.Id ?? r.Db.Next(), TopicId = t.Id, TaskId = taskId, Desc = r["desc"], File = r.Store.Put("photos", bytes, ".jpg") };
        r.Db.Photos.Add(photo);
        t.Changed = DateTime.Now;
        return photo.Id.ToString();
    }

    static string DeletePhoto(Req r)
    {
        var p = r.Db.Photos.FirstOrDefault(x => x.Id == r.I("topicPictureId")) ?? throw new Fail(404, "Photo not found");
        Own(r, p.TopicId);
        r.Store.Remove(p.File);
        r.Db.Photos.Remove(p);
        return Ok;
    }

    /// <summary>signature=1: the attendee jsaUserId's signature (PNG); signature=0: the JSA's header picture, kept as a relative path.</summary>
    static string UploadSignatureOrPicture(Req r)
    {
        var t = Own(r, r.I("topicId"));
        if (r["signature"] == "1")
        {
            var a = AttendeeOf(r, t.Id, r.I("jsaUserId"));
            var bytes = Upload(r);
            r.Store.Remove(a.Sig);
            a.Sig = r.Store.Put("signatures", bytes, ".png");
        }
        else
        {
            var bytes = Upload(r);
            r.Store.Remove(t.Picture);
            t.Picture = r.Store.Put("pictures", bytes, ".jpg");
        }
        t.Changed = DateTime.Now;
        return Ok;
    }

    // ---- F, G: attendees and users ----

    /// <summary>The account's users in any of the listed groups (all when none), with sel for the topic, ug and the signature.</summary>
    static string GetTopicCandidates(Req r)
    {
        var groups = r["jsaUsersGroupIDList"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var g) ? g : 0).ToList();
        var t = Visible(r, r.I("jsaTopicId"));
        return J(Users(r).Where(u => (groups.Count == 0 || u.Groups.Intersect(groups).Any()) && Has(u.First + " " + u.Last, r["searchText"])).Select(u => new
        {
            u = u.Id.ToString(), f = u.First, l = u.Last, e = u.Email, sel = t != null && r.Db.Attendees.Any(a => a.TopicId == t.Id && a.UserId == u.Id) ? "1" : "0",
            ug = string.Join(",", u.Groups), s = t == null ? "" : r.Url(Sig(r, t.Id, u.Id))
        }));
    }

    /// <summary>"u~1" assigns, "u~0" unassigns (dropping the signature), "u~" changes nothing; users not listed stay as they are.</summary>
    static string SaveAttendees(Req r)
    {
        var t = Own(r, r.I("jsaTopicId"));
        foreach (var pair in r["users"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('~')))
        {
            var u = Users(r).FirstOrDefault(x => x.Id.ToString() == pair[0]);
            var flag = pair.ElementAtOrDefault(1) ?? "";
            var a = u == null ? null : r.Db.Attendees.FirstOrDefault(x => x.TopicId == t.Id && x.UserId == u.Id);
            if (u != null && flag == "1" && a == null) r.Db.Attendees.Add(new Attendee { TopicId = t.Id, UserId = u.Id });
            if (a != null && flag == "0") { r.Store.Remove(a.Sig); r.Db.Attendees.Remove(a); }
        }
        t.Changed = DateTime.Now;
        return Ok;
    }

    /// <summary>Manage Users (admins): jsaUserId 0 adds a person to the account in the listed groups; otherwise renames that person.</summary>
    static string SaveUser(Req r)
    {
        if (!r.Me.Admin) throw new Fail(403, "Only an administrator manages users");
        var groups = r["jsaUsersGroupIDList"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var g) ? g : 0)
            .Where(g => r.Db.Groups.Any(x => x.Id == g && x.AccountId == r.Acct.Id)).ToList();
        if (r["firstName"].Trim() == "" || r["lastName"].Trim() == "") throw new Fail(400, "A name is required");
        var u = r.I("jsaUserId") == 0 ? null : Users(r).FirstOrDefault(x => x.Id == r.I("jsaUserId")) ?? throw new Fail(404, "User not found");
        if (u == null)
        {
            if (groups.Count == 0) throw new Fail(400, "A group is required");
            r.Db.Users.Add(u = new User { Id = r.Db.Next(), AccountId = r.Acct.Id });
        }
        (u.First, u.Last) = (r["firstName"].Trim(), r["lastName"].Trim());
        if (groups.Count > 0) u.Groups = groups;
        return Ok;
    }

    static string DeleteUser(Req r)
    {
        if (!r.Me.Admin) return J("Error: only an administrator deletes users");
        var u = Users(r).FirstOrDefault(x => x.Id == r.I("jsaUserId"));
        if (u == null || u == r.Me) return J("Error: user not found or signed in");
        if (r.Db.Attendees.Any(x => x.UserId == u.Id)) return J("Error: user is referenced by JSATopicUser");
        (u.Deleted, u.Username, u.Password) = (true, null, null);
        r.Db.Sessions.RemoveAll(x => x.UserId == u.Id);
        return Ok;
    }
}
