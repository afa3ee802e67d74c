namespace BrateTix.Shared.Services;

/// <summary>Keeps the main window's state between runs.</summary>
public interface IWindowStateService
{
    /// <summary>The saved state, or the defaults when none can be read.</summary>
    WindowState Load();

    void Save(WindowState state);
}
