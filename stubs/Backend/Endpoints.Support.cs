// Stand-in for the learning platform's backend (not the real service): Help & Support,
// called by the app's SupportApiService. Tickets and their attachments are kept in memory and
// reseeded from seed.json's "supportTickets" whenever the store loads. Field names follow the app's
// SupportTicketDto, MySupportTicketDto and FileUploadResult.

using System.Text.Json;

namespace Backend;

public static class SupportEndpoints
{
    const long MaxAttachmentBytes = 3 * 1024 * 1024;
    static readonly string[] AttachmentTypes = ["image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "application/pdf",
        "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"];

    public static void MapSupportEndpoints(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var desk = new SupportDesk(store);

        // Public, as the contact form works signed out too; a valid Bearer token only names the caller in the log.
        app.MapPost("api/support/upload-attachment", async (HttpContext ctx) =>
        {
            ctx.TryUser();
            if (!ctx.Request.HasFormContentType || (await ctx.Request.ReadFormAsync()).Files.GetFile("file") is not { } file)
                return Api.Fail(400, "No file was sent.");
            if (file.Length == 0) return Api.Fail(400, "The file is empty.");
            if (file.Length > MaxAttachmentBytes) return Api.Fail(400, "The file is larger than 3 MB.");
            if (!AttachmentTypes.Contains(file.ContentType, StringComparer.OrdinalIgnoreCase))
                return Api.Fail(400, "Only images, PDF and Word documents can be attached.");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var (key, url) = desk.SaveAttachment(file.FileName, file.ContentType, bytes.ToArray());
            return Api.Ok(new FileUploadResultDto(file.FileName, key, url, file.Length, "stand-in", true), "File uploaded.");
        });

        app.MapGet("support-attachments/{id}/{name}", (string id) =>
            desk.Attachment(id) is { } a ? Results.File(a.Bytes, a.ContentType) : Api.Fail(404, "No such attachment."));

        // The reCAPTCHA token is only checked for being present (no verification service here).
        app.MapPost("api/support/tickets", (CreateTicketRequest body, HttpContext ctx) =>
        {
            if (new[] { body.Name, body.Email, body.Category, body.Message }.Any(string.IsNullOrWhiteSpace))
                return Api.Fail(400, "Name, email, category and message are required.");
            if (!body.Email!.Contains('@')) return Api.Fail(400, "Please enter a valid email address.");
            if (body.Message!.Trim().Length is < 20 or > 1000) return Api.Fail(400, "The message must be 20 to 1000 characters.");
            if (store.Settings.Recaptcha.EnableOnContactForm && string.IsNullOrWhiteSpace(body.CaptchaToken))
                return Api.Fail(400, "reCAPTCHA verification failed. Please try again.");
            if (body.AttachmentUrl is { } url && !desk.HasAttachmentAt(url))
                return Api.Fail(400, "The attachment was not uploaded.");
            var t = desk.Open(ctx.TryUser(), body);
            return Api.Ok(new SupportTicketDto(t.Id, t.TicketNumber, t.UserId, t.Name, t.Email, t.Phone, t.Category, t.Message,
                t.AttachmentUrl, t.AttachmentFileName, t.AttachmentSizeBytes, t.Status, null, null, null, t.CreatedAt, t.CreatedAt, t.ResolvedAt),
                "Ticket submitted.");
        });

        app.MapGroup("api/support").RequireBearer().MapGet("my-tickets", (HttpContext ctx) =>
            Api.Ok(desk.TicketsOf(ctx.CurrentUser()).Select(t => new MySupportTicketDto(t.Id, t.TicketNumber, t.Category, t.Message,
                t.AttachmentUrl, t.AttachmentFileName, t.Status, t.ClosingRemarks, t.CreatedAt, t.ResolvedAt)).ToList()));

        // Stand-in only: turns the reCAPTCHA on the contact form on or off (a site key is set when there is none).
        app.MapPost("_test/recaptcha/contact-form/{on:bool}", (bool on) =>
        {
            store.Settings.Recaptcha.EnableOnContactForm = on;
            if (string.IsNullOrWhiteSpace(store.Settings.Recaptcha.SiteKey)) store.Settings.Recaptcha.SiteKey = "stand-in-site-key";
            return Api.Ok(store.Settings.Recaptcha);
        });
    }
}

public sealed class SupportDesk
{
    const string AttachmentsAt = "https://media.example/support-attachments/";
    readonly Store _store;
    readonly Lock _gate = new();
    List<Ticket> _tickets = [];
    Dictionary<string, (string ContentType, byte[] Bytes)> _attachments = [];

    public SupportDesk(Store store)
    {
        _store = store;
        store.Loaded += Load;
        Load();
    }

    void Load()
    {
        var seed = JsonSerializer.Deserialize<SupportSeed>(File.ReadAllText(_store.SeedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        { ReadCommentHandling = JsonCommentHandling.Skip })!;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _tickets = [];
            _attachments = [];
            foreach (var s in seed.SupportTickets ?? [])
            {
                var user = _store.FindUserByEmail(s.UserEmail) ?? throw new InvalidDataException($"support ticket of unknown user {s.UserEmail}");
                var t = Add(user, new CreateTicketRequest(user.FullName, user.Email, null, s.Category, s.Message, null, null, null, null), now.AddDays(-s.CreatedDaysAgo));
                if (s.Attachment is { } a && Convert.FromBase64String(a.Base64) is var bytes)
                    (t.AttachmentFileName, t.AttachmentSizeBytes, t.AttachmentUrl) = (a.FileName, bytes.Length, SaveAttachment(a.FileName, a.ContentType, bytes).Url);
                (t.Status, t.ClosingRemarks, t.ResolvedAt) = (s.Status, s.ClosingRemarks, s.ResolvedDaysAgo is { } d ? now.AddDays(-d) : null);
            }
        }
    }

    public (string Key, string Url) SaveAttachment(string fileName, string contentType, byte[] bytes)
    {
        var id = Guid.NewGuid().ToString("N");
        lock (_gate) _attachments[id] = (contentType, bytes);
        return (id, $"{AttachmentsAt}{id}/{Uri.EscapeDataString(Path.GetFileName(fileName))}");
    }

    public (string ContentType, byte[] Bytes)? Attachment(string id)
    {
        lock (_gate) return _attachments.TryGetValue(id, out var a) ? a : null;
    }

    public bool HasAttachmentAt(string url) => url.StartsWith(AttachmentsAt) && Attachment(url[AttachmentsAt.Length..].Split('/')[0]) is not null;

    public Ticket Open(User? user, CreateTicketRequest r)
    {
        lock (_gate) return Add(user, r, DateTimeOffset.UtcNow);
    }

    Ticket Add(User? user, CreateTicketRequest r, DateTimeOffset at)
    {
        var t = new Ticket
        {
            Id = _tickets.Count + 1, UserId = user?.Id, Name = r.Name!.Trim(), Email = r.Email!.Trim(), Phone = r.Phone, Category = r.Category!,
            Message = r.Message!.Trim(), AttachmentUrl = r.AttachmentUrl, AttachmentFileName = r.AttachmentFileName,
            AttachmentSizeBytes = r.AttachmentSizeBytes, CreatedAt = at,
        };
        t.TicketNumber = $"TKT-{1000 + t.Id}";
        _tickets.Add(t);
        return t;
    }

    public List<Ticket> TicketsOf(User user)
    {
        lock (_gate) return [.. _tickets.Where(t => t.UserId == user.Id).OrderByDescending(t => t.CreatedAt)];
    }

    public sealed class Ticket
    {
        public long Id; public string TicketNumber = "", Name = "", Email = "", Category = "", Message = "", Status = "Open";
        public Guid? UserId; public string? Phone, AttachmentUrl, AttachmentFileName, ClosingRemarks; public long? AttachmentSizeBytes;
        public DateTimeOffset CreatedAt; public DateTimeOffset? ResolvedAt;
    }

    sealed record SupportSeed(List<SeedTicket>? SupportTickets);
    sealed record SeedTicket(string UserEmail, string Category, string Message, string Status, string? ClosingRemarks,
        int CreatedDaysAgo, int? ResolvedDaysAgo, SeedAttachment? Attachment);
    sealed record SeedAttachment(string FileName, string ContentType, string Base64);
}

public record CreateTicketRequest(string? Name, string? Email, string? Phone, string? Category, string? Message,
    string? AttachmentUrl, string? AttachmentFileName, long? AttachmentSizeBytes, string? CaptchaToken);

public record FileUploadResultDto(string FileName, string Key, string Url, long SizeBytes, string Provider, bool IsPublic);

public record SupportTicketDto(long Id, string TicketNumber, Guid? UserId, string Name, string Email, string? Phone, string Category,
    string Message, string? AttachmentUrl, string? AttachmentFileName, long? AttachmentSizeBytes, string Status, string? AdminNotes,
    Guid? AssignedTo, string? AssignedToName, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, DateTimeOffset? ResolvedAt);

public record MySupportTicketDto(long Id, string TicketNumber, string Category, string Message, string? AttachmentUrl,
    string? AttachmentFileName, string Status, string? ClosingRemarks, DateTimeOffset CreatedAt, DateTimeOffset? ResolvedAt);
