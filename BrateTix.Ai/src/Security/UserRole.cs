namespace BrateTix.Ai.Security;

/// <summary>Roles in ascending order of rights: a higher role may do all that a lower one may.</summary>
public enum UserRole
{
    User,
    Admin,
}
