namespace Congregation.Core.Entities;

/// <summary>
/// Weekend programme parts whose names serve as standard duty names.
/// </summary>
public enum ProgramPart
{
    Watchtower,
    WtStudy,
}
