/*
 * Mutable row for one profile: Index and Name are fixed at construction, while four status strings
 * start at placeholder text and raise PropertyChanged only when set to a different value, so
 * observers such as data bindings refresh only on real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxveRo.Manager.Models;

public sealed class ProfileRow : INotifyPropertyChanged
{
    public int Index { get; }

    public string Name { get; }

    private string _status = "Closed";

    public string Status
    {
        get => _status;
        set
        {
            // String equality check skips the assignment and the notification when the same text
            // is set again.
            if (_status == value) return;
            _status = value;
            OnChanged();
        }
    }

    private string _verifiedProfile = "—";

    public string VerifiedProfile
    {
        get => _verifiedProfile;
        set
        {
            if (_verifiedProfile == value) return;
            _verifiedProfile = value;
            OnChanged();
        }
    }

    private string _rendererStatus = "Stopped";

    public string RendererStatus
    {
        get => _rendererStatus;
        set
        {
            if (_rendererStatus == value) return;
            _rendererStatus = value;
            OnChanged();
        }
    }

    private string _lastEvent = "Idle";

    public string LastEvent
    {
        get => _lastEvent;
        set
        {
            if (_lastEvent == value) return;
            _lastEvent = value;
            OnChanged();
        }
    }

    public ProfileRow(int index, string name)
    {
        Index = index;
        Name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter's bare
    /// OnChanged() call reports the right property; the null-conditional skips raising when there
    /// are no subscribers.
    /// </summary>
    private void OnChanged([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
