// The stand-in server's store: every table in one JSON file (data/store.json), uploaded and generated files under
// data/files, and the mail it would send under data/outbox. A small seed is written on first start.
using System.Text;
using System.Text.Json;

namespace JsaServer;

public class Account { public int Id; public string Company = "", Status = "A", RequireApprovals = "N", ApprovalLevel = "", DocTitle = "Job Safety Analysis"; public DateTime Expires; }

public class User
{
    public int Id, AccountId, AddHazards, AddControls;
    public string? Username, Password;
    public string Email = "", First = "", Last = "", Uuid = "", Tuuid = "", PendingUuid = "", PendingCode = "";
    public bool Admin, Deleted;
    public List<int> Groups = [];
}

public class Session { public string Token = "", Uuid = ""; public int UserId; }

/// <summary>A catalogue row (hazard, control, PPE, training, chemical) or a group; AccountId 0 is shared by all accounts.</summary>
public class Item { public int Id, AccountId, Sort; public string Name = "", Desc = ""; }

public class Topic
{
    public int Id, AccountId, Type = 1, BankGroupId;
    public string Name = "", Number = "", Div = "", Proj = "", Loc = "", Author = "", Company = "", Status = "A", Approved = "Y", Ra = "N", Al = "", Picture = "", Sections = "", PageBreaks = "";
    public DateTime Changed;
}

public record JsaTask { public int Id, TopicId, Number; public string Name = ""; }

/// <summary>A link to a catalogue row: ParentId is the task (hazards), the task hazard (controls) or the topic (PPE, training, chemicals).</summary>
public record Link { public int Id, ParentId, ItemId, Risk; public string Notes = "", Name = "", Desc = ""; }

public record Photo { public int Id, TopicId, TaskId; public string File = "", Desc = ""; }

public class Attendee { public int TopicId, UserId; public string Sig = ""; }

public class Ad { public int Position; public string Image = "", Action = ""; }

public class Doc { public int Id, AccountId, ProductId; public string Title = "", Desc = "", File = ""; }

/// <summary>A sign-in stand-in code or refresh token.</summary>
public class Grant { public string Code = "", ClientId = "", Redirect = ""; public int UserId; public DateTime Expires; }

public class Db
{
    public int Seq = 1000, FreeSeq = 100000;
    public List<Account> Accounts = [];
    public List<User> Users = [];
    public List<Session> Sessions = [];
    public List<Item> Groups = [], BankGroups = [], Hazards = [], Controls = [], Ppe = [], Training = [], Chemicals = [];
    public List<Topic> Topics = [];
    public List<JsaTask> Tasks = [];
    public List<Link> TaskHazards = [], TaskControls = [], TopicPpe = [], TopicTraining = [], TopicChemicals = [];
    public List<Photo> Photos = [];
    public List<Attendee> Attendees = [];
    public List<Ad> Ads = [];
    public List<Doc> Docs = [];
    public List<Grant> Grants = [];
    public int Next() => ++Seq;
}

public class Store
{
    static readonly JsonSerializerOptions Opts = new() { IncludeFields = true };
    public const string SeedUser = "demo", SeedPassword = "demo123", SeedEmail = "demo@acme.test";
    public readonly string Dir;
    readonly string file;
    int mails;
    public Db Db;

    public Store(string dir)
    {
        Dir = Path.GetFullPath(dir);
        file = Path.Combine(Dir, "store.json");
        Directory.CreateDirectory(Path.Combine(Dir, "files"));
        Directory.CreateDirectory(Path.Combine(Dir, "outbox"));
        Db = File.Exists(file) ? JsonSerializer.Deserialize<Db>(File.ReadAllText(file), Opts)! : Seed();
        Save();
    }

    public void Save()
    {
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Db, Opts));
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>Writes a file under data/files/folder and returns its path relative to the server root.</summary>
    public string Put(string folder, byte[] bytes, string ext)
    {
        var rel = $"files/{folder}/{Guid.NewGuid():N}{ext}";
        Directory.CreateDirectory(Path.Combine(Dir, "files", folder));
        File.WriteAllBytes(Path.Combine(Dir, rel), bytes);
        return rel;
    }

    public byte[] Read(string rel) => File.ReadAllBytes(Path.Combine(Dir, rel));

    public void Remove(string rel)
    {
        if (rel != "") File.Delete(Path.Combine(Dir, rel));
    }

    /// <summary>Records a mail the real service would send: data/outbox/NAME.txt, and the attachment beside it.</summary>
    public string Mail(string to, string subject, string body, string cc = "", string? attachName = null, byte[]? attachment = null)
    {
        var name = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{++mails}";
        var text = $"To: {to}\nCc: {cc}\nSubject: {subject}\n" + (attachName == null ? "" : $"Attachment: {name}-{attachName}\n") + $"\n{body}\n";
        File.WriteAllText(Path.Combine(Dir, "outbox", name + ".txt"), text);
        if (attachName != null) File.WriteAllBytes(Path.Combine(Dir, "outbox", $"{name}-{attachName}"), attachment!);
        return name;
    }

    Db Seed()
    {
        var db = new Db();
        db.Accounts.Add(new Account { Id = 1, Company = "Acme Construction", RequireApprovals = "Y", ApprovalLevel = "R", Expires = DateTime.Today.AddYears(10) });
        int Group(string name) { var g = new Item { Id = db.Next(), AccountId = 1, Name = name }; db.Groups.Add(g); return g.Id; }
        int all = Group("All Users"), crew = Group("Field Crew"), sup = Group("Supervisors");
        db.Users.Add(new User { Id = db.Next(), AccountId = 1, Username = SeedUser, Password = SeedPassword, Email = SeedEmail, First = "Dana", Last = "Miller", Admin = true, AddHazards = 1, AddControls = 1, Groups = [all, sup] });
        db.Users.Add(new User { Id = db.Next(), AccountId = 1, Email = "sam@acme.test", First = "Sam", Last = "Ortiz", Groups = [all, crew] });
        db.Users.Add(new User { Id = db.Next(), AccountId = 1, Email = "lee@acme.test", First = "Lee", Last = "Park", Groups = [all, crew] });

        int Add(List<Item> list, string name, string desc = "") { var i = new Item { Id = db.Next(), Name = name, Desc = desc, Sort = list.Count + 1 }; list.Add(i); return i.Id; }
        var h = new[] { "Falling objects", "Slips, trips and falls", "Electrical shock", "Noise", "Cave-in", "Hot surfaces" }.Select(x => Add(db.Hazards, x)).ToArray();
        var c = new[] { "Wear a hard hat", "Keep walkways clear", "Lockout/tagout", "Wear hearing protection", "Shore or slope the trench", "Call for utility locates", "Keep spoil 2 ft from the edge" }.Select(x => Add(db.Controls, x)).ToArray();
        var p = new[] { "Hard hat", "Safety glasses", "Gloves", "Steel-toe boots", "Hearing protection" }.Select(x => Add(db.Ppe, "", x)).ToArray();
        var t = new[] { "Fall protection", "Excavation competent person", "Lockout/tagout", "First aid" }.Select(x => Add(db.Training, "", x)).ToArray();
        Add(db.Chemicals, "Acetone", "Flammable"); Add(db.Chemicals, "Diesel fuel", "Combustible"); Add(db.Chemicals, "Muriatic acid", "Corrosive");
        int excavation = Add(db.BankGroups, "Excavation"), electrical = Add(db.BankGroups, "Electrical");

        void Bank(int group, string name, (string task, (int hazard, int risk, int[] controls)[] hazards)[] tasks, int[] ppe, int[] training)
        {
            var topic = new Topic { Id = db.Next(), Type = 2, BankGroupId = group, Name = name, Author = "JSA Bank", Sections = "1,2,3,4,5,6,7", PageBreaks = "N,N,N,N,N,N,N", Changed = DateTime.Today };
            db.Topics.Add(topic);
            foreach (var (task, hazards) in tasks)
            {
                var jt = new JsaTask { Id = db.Next(), TopicId = topic.Id, Name = task, Number = db.Tasks.Count(x => x.TopicId == topic.Id) + 1 };
                db.Tasks.Add(jt);
                foreach (var (hazard, risk, controls) in hazards)
                {
                    var th = new Link { Id = db.Next(), ParentId = jt.Id, ItemId = hazard, Risk = risk };
                    db.TaskHazards.Add(th);
                    db.TaskControls.AddRange(controls.Select(x => new Link { Id = db.Next(), ParentId = th.Id, ItemId = x }));
                }
            }
            db.TopicPpe.AddRange(ppe.Select(x => new Link { Id = db.Next(), ParentId = topic.Id, ItemId = x }));
            db.TopicTraining.AddRange(training.Select(x => new Link { Id = db.Next(), ParentId = topic.Id, ItemId = x }));
        }
        Bank(excavation, "Trench excavation", [("Locate underground utilities", [(h[2], 3, [c[5]])]), ("Dig the trench", [(h[4], 3, [c[4], c[6]]), (h[0], 2, [c[0]])])], [p[0], p[3]], [t[1]]);
        Bank(electrical, "Electrical panel replacement", [("De-energize the panel", [(h[2], 3, [c[2]])]), ("Remove the old panel", [(h[1], 1, [c[1]])])], [p[1], p[2]], [t[2]]);

        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");
        Directory.CreateDirectory(Path.Combine(Dir, "files", "ads"));
        foreach (var w in new[] { 1024, 768, 360, 320 }) File.WriteAllBytes(Path.Combine(Dir, "files", "ads", $"banner_{w}.png"), png);
        File.WriteAllText(Path.Combine(Dir, "files", "ads", "offer.html"), "<html><body><h1>Safety supplies</h1><p>Hard hats, gloves and glasses for your crew.</p></body></html>");
        db.Ads.Add(new Ad { Position = 1, Image = "files/ads/banner_XYZ.png", Action = "files/ads/offer.html" });

        foreach (var (title, desc) in new[] { ("Heat illness prevention", "Water, rest and shade."), ("Ladder safety", "Three points of contact."), ("Hazard communication", "Labels and safety data sheets.") })
        {
            var rel = Put("docs", Encoding.UTF8.GetBytes($"<html><body><h1>{title}</h1><p>{desc}</p></body></html>"), ".html");
            db.Docs.Add(new Doc { Id = db.Next(), AccountId = 1, ProductId = 4, Title = title, Desc = desc, File = rel });
        }
        return db;
    }
}
