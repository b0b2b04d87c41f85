using JellyDock.Services;

namespace JellyDock.Controllers;

/// <summary>An account as the users API shows it (never the password hash).</summary>
public record UserDto(string Id, string Username, string Role, DateTime CreatedAt, List<NodeGrant> Grants, bool IsOwner, bool IsSelf);

/// <summary>A new account; <see cref="Grants"/> only matter for operators.</summary>
public record NewUser(string? Username, string? Password, string? Role, List<NodeGrant>? Grants);

/// <summary>Changes to an account; a <c>null</c> field stays as it is.</summary>
public record UserUpdate(string? Role, string? Password, List<NodeGrant>? Grants);

public record ChangePassword(string? Current, string? NewPassword);
