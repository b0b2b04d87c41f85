/*
 * Handles HTTP sign-in, first-time setup, changing one's own password, and user administration.
 * AuthStore holds the accounts, NodeStore checks node names in access grants, and LoginThrottle
 * tracks failed sign-ins by name and client IP. Sessions are cookies issued by SignInAsync, which
 * includes a stamp derived from the user's password hash and role, so changing either gives a
 * different stamp. The user endpoints refuse to change or delete the caller's own account or the
 * owner account, and refuse to remove the last administrator.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using JellyDock.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

[ApiController]
public partial class AuthController : ControllerBase
{
    private readonly AuthStore _users;
    private readonly NodeStore _nodes;
    private readonly LoginThrottle _throttle;
    private readonly ILogger<AuthController> _log;
    private const string RoleError = "Role must be admin, operator or viewer.";
    /// <summary>
    /// Claim type under which SignInAsync stores Stamp(u) in the cookie: the first 16 hex
    /// characters of SHA-256 over the password hash followed by the role.
    /// </summary>
    public const string StampClaim = "jd-stamp";
    public AuthController(AuthStore users, NodeStore nodes, LoginThrottle throttle, ILogger<AuthController> log)
    { _users = users; _nodes = nodes; _throttle = throttle; _log = log; }
    /// <summary>
    /// Null Grants become an empty list, and each grant's null Projects becomes an empty list. The
    /// two flags compare the id with the store's owner id and with the signed-in caller's id.
    /// </summary>
    private UserDto ToDto(User u) => new(u.Id, u.Username, u.Role, u.CreatedAt,
        (u.Grants ?? new()).Select(g => g with { Projects = g.Projects ?? new() }).ToList(),
        u.Id == _users.OwnerId(),
        u.Id == User.FindFirstValue(ClaimTypes.NameIdentifier));
    // Cleaned lists of names (whitespace trimmed)
    private static List<string> CleanNames(IEnumerable<string> names) =>
        (names ?? Array.Empty<string>()).Select(n => n?.Trim() ?? "").Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    // Returns null+error if there is a problem in the list
    private List<NodeGrant> CleanGrants(List<NodeGrant> grants, out string error)
    {
        // A null list returns null with no error, meaning grants were not supplied. This differs
        // from an empty list.
        error = null;
        if (grants == null) return null;
        var result = new List<NodeGrant>();
        foreach (var g in grants)
        {
            // A null node name is looked up as an empty string. One unknown node rejects the whole
            // list.
            var node = _nodes.Find(g.Node ?? "");
            if (node == null) { error = $"Unknown node '{g.Node}'."; return null; }
            // Duplicates are matched case-insensitively against the canonical node name, so the
            // first grant for a node wins and later ones are skipped.
            if (result.Any(r => r.Node.Equals(node.Name, StringComparison.OrdinalIgnoreCase))) continue;
            var c = CleanNames(g.Containers);
            var st = CleanNames(g.Projects);
            // Any name over 200 characters, or more than 1000 names in one grant, rejects the
            // list. For example, 600 containers plus 401 projects is 1001 names, which is
            // rejected.
            if ((c.Concat(st)).Any(n => n.Length > 200) || c.Count + st.Count > 1000)
            { error = "Too many or too long container or stack names."; return null; }
            // An All grant keeps no names. A non-All grant whose names all clean away is dropped,
            // so that node gets no entry.
            if (g.All) result.Add(new NodeGrant(node.Name, true, new(), new()));
            else if (c.Count > 0 || st.Count > 0) result.Add(new NodeGrant(node.Name, false, c, st));
        }
        // This can be an empty, non-null list when every grant was dropped.
        return result;
    }
    /// <summary>
    /// Anchored pattern allowing 3 to 64 characters from letters, digits, dot, underscore, @ and
    /// hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._@-]{3,64}$")]
    private static partial Regex UsernameRule();

    // Stamp: ties the sign-in cookie to the password and role.
    public static string Stamp(User u) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(u.PasswordHash + u.Role))).Substring(0, 16);

    /// <summary>
    /// Requests with no remote address all share the "unknown" key in the throttle.
    /// </summary>
    private string Ip => HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>
    /// Replaces any current cookie for this scheme. IsPersistent false makes it a browser-session
    /// cookie.
    /// </summary>
    private async Task SignInAsync(User u)
    {
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, u.Id),
            new Claim(ClaimTypes.Name, u.Username),
            new Claim(ClaimTypes.Role, u.Role),
            new Claim(StampClaim, Stamp(u))
        }, CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
            new AuthenticationProperties { IsPersistent = false });
    }

    /// <summary>
    /// setupNeeded is reported only to anonymous callers, and is true while the store has no users.
    /// </summary>
    [HttpGet("api/auth/me")]
    public IActionResult Me() => User.Identity?.IsAuthenticated == true
        ? Ok(new { authenticated = true, setupNeeded = false, user = User.Identity.Name, role = User.FindFirstValue(ClaimTypes.Role), version = AppInfo.Version })
        : Ok(new { authenticated = false, setupNeeded = !_users.Any(), user = (string)null, role = (string)null, version = AppInfo.Version });

    [HttpPost("api/auth/setup")]
    public async Task<IActionResult> Setup([FromBody] Credentials body)
    {
        if (_users.Any()) return Conflict(new { error = "JellyDock is already set up." });
        // A missing remote address maps to IPAddress.None, which is not loopback, so the request
        // is refused.
        if (!System.Net.IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress ?? System.Net.IPAddress.None))
            return StatusCode(403, new { error = "The first account can only be created on the JellyDock server itself." });
        var name = body.Username?.Trim() ?? "";
        if (!UsernameRule().IsMatch(name)) return BadRequest(new { error = "The user name needs 3-64 letters, digits or . _ @ -." });
        var pwErr = PasswordHasher.Check(body.Password);
        if (pwErr != null) return BadRequest(new { error = pwErr });
        var u = _users.Add(name, body.Password, "admin");
        // A null from Add is reported the same way as an existing setup.
        if (u == null) return Conflict(new { error = "JellyDock is already set up." });
        _log.LogInformation("First administrator '{User}' created", name);
        await SignInAsync(u);
        return Ok(new { user = u.Username, role = u.Role });
    }

    [HttpPost("api/auth/login")]
    public async Task<IActionResult> Login([FromBody] Credentials body)
    {
        var name = body.Username?.Trim() ?? "";
        // The lockout is checked before any password work. The wait is rounded up to whole
        // minutes: 90 seconds gives 1.5, shown as 2.
        var locked = _throttle.LockedFor(name, Ip);
        if (locked != null) return StatusCode(429, new { error = $"Too many failed attempts. Try again in {Math.Ceiling(locked.Value.TotalMinutes)} minute(s)." });
        var u = _users.FindByName(name);
        // Unknown names are verified against DummyHash, so that path still runs a hash check. The
        // u != null test comes after, so a dummy match can never sign in.
        var ok = PasswordHasher.Verify(body.Password ?? "", u?.PasswordHash ?? AuthStore.DummyHash) && u != null;
        if (!ok)
        {
            // Failures are recorded even for names that do not exist.
            _throttle.Failed(name, Ip);
            _log.LogWarning("Failed sign-in for '{User}' from {Ip}", name, Ip);
            return Unauthorized(new { error = "Wrong user name or password." });
        }
        _throttle.Succeeded(name, Ip);
        await SignInAsync(u);
        return Ok(new { user = u.Username, role = u.Role });
    }

    [HttpPost("api/auth/logout")]
    public async Task<IActionResult> Logout()
    {
        // Returns 204 whether or not a session existed.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return NoContent();
    }

    [HttpPost("api/auth/password")]
    public async Task<IActionResult> ChangeOwnPassword([FromBody] ChangePassword body)
    {
        // The id comes from the cookie's claim. A user deleted since sign-in gets 401.
        var u = _users.FindById(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "");
        if (u == null) return Unauthorized();
        if (!PasswordHasher.Verify(body.Current ?? "", u.PasswordHash)) return BadRequest(new { error = "The current password is wrong." });
        var pwErr = PasswordHasher.Check(body.NewPassword);
        if (pwErr != null) return BadRequest(new { error = pwErr });
        // Null is passed for role and grants, the fields not being changed here.
        var updated = _users.Update(u.Id, null, body.NewPassword, null);
        // The new password hash changes the stamp, so the cookie is reissued with the new value.
        await SignInAsync(updated); // keep this session
        return NoContent();
    }

    // ----- user administration (admin only) -----

    [HttpGet("api/users")]
    public IActionResult List() => Ok(_users.All().OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).Select(ToDto));

    /// <summary>
    /// Every check, including grant cleaning, runs before Add, so invalid input creates no account.
    /// </summary>
    [HttpPost("api/users")]
    public IActionResult Create([FromBody] NewUser body)
    {
        var name = body.Username?.Trim() ?? "";
        if (!UsernameRule().IsMatch(name)) return BadRequest(new { error = "The user name needs 3-64 letters, digits or . _ @ -." });
        if (!Roles.IsValid(body.Role)) return BadRequest(new { error = RoleError });
        var pwErr = PasswordHasher.Check(body.Password);
        if (pwErr != null) return BadRequest(new { error = pwErr });
        var grants = CleanGrants(body.Grants, out var gErr);
        if (gErr != null) return BadRequest(new { error = gErr });
        var u = _users.Add(name, body.Password, body.Role);
        if (u == null) return Conflict(new { error = $"The user '{name}' already exists." });
        // Grants are stored by a second Update after Add. If that Update returns null, the user
        // returned by Add is used.
        if (grants != null) u = _users.Update(u.Id, null, null, grants) ?? u;
        _log.LogInformation("User '{User}' ({Role}) created by '{Admin}'", name, body.Role, User.Identity?.Name);
        return Ok(ToDto(u));
    }

    [HttpPut("api/users/{id}")]
    public IActionResult Update(string id, [FromBody] UserUpdate body)
    {
        var u = _users.FindById(id);
        if (u == null) return NotFound(new { error = "User not found." });
        // The self and owner checks come before any body validation, so these accounts are refused
        // even when the body is invalid.
        if (id == User.FindFirstValue(ClaimTypes.NameIdentifier))
            return Conflict(new { error = "You cannot change your own role or access. Change your password under My account." });
        if (id == _users.OwnerId())
            return Conflict(new { error = "The default administrator cannot be changed." });
        if (body.Role != null && !Roles.IsValid(body.Role)) return BadRequest(new { error = RoleError });
        // A password is validated only when one is supplied.
        if (body.Password != null) { var pwErr = PasswordHasher.Check(body.Password); if (pwErr != null) return BadRequest(new { error = pwErr }); }
        var grants = CleanGrants(body.Grants, out var gErr);
        if (gErr != null) return BadRequest(new { error = gErr });
        // Do not remove the last administrator
        if (body.Role != null && body.Role != "admin" && u.Role == "admin" && _users.All().Count(x => x.Role == "admin") <= 1)
            return Conflict(new { error = "There must be at least one administrator." });
        var updated = _users.Update(id, body.Role, body.Password, grants);
        // Only grant changes are logged here. Role and password changes are not.
        if (grants != null) _log.LogInformation("Container access of '{User}' changed by '{Admin}'", updated.Username, User.Identity?.Name);
        return Ok(ToDto(updated));
    }

    [HttpDelete("api/users/{id}")]
    public IActionResult Delete(string id)
    {
        var u = _users.FindById(id);
        if (u == null) return NotFound(new { error = "User not found." });
        if (id == User.FindFirstValue(ClaimTypes.NameIdentifier))
            return Conflict(new { error = "You cannot delete your own account." });
        if (id == _users.OwnerId())
            return Conflict(new { error = "The default administrator cannot be deleted." });
        // The count includes u itself, so a result of 1 or less means u is the only administrator.
        if (u.Role == "admin" && _users.All().Count(x => x.Role == "admin") <= 1)
            return Conflict(new { error = "There must be at least one administrator." });
        _users.Remove(id);
        _log.LogInformation("User '{User}' deleted by '{Admin}'", u.Username, User.Identity?.Name);
        return NoContent();
    }
}
