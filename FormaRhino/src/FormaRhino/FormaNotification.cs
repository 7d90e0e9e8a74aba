using System;
using System.Linq;
using FormaRhinoCore;
using Rhino.Runtime.Notifications;

namespace FormaRhino;

public class FormaNotification : NotifierBase
{
  /// <summary>
  /// Used for every 401 or 403 response; its button logs the user out instead of opening the
  /// notification.
  /// </summary>
  private class LogoutNotification : FormaNotification
  {
    /// <summary>
    /// True makes it show as an error.
    /// </summary>
    public LogoutNotification() : base("No access to this Forma data",
      "You don't have access to this Forma data with the current account. Please request access in Forma or log in with another account that has access.", true)
    {
      ShowButtonContent = "Log into another account";
      TrimBodyText = false;
    }

    public override void Show() 
    {
      MainVM.Instance.LogOut();
      // Removes itself from the view model after logout so the prompt is not shown again.
      MainVM.Instance.RemoveNotification.Invoke(Id);
    }
  }

  /// <summary>
  /// A status code of 401 or 403 wins over the given title and body, which are then not used.
  /// </summary>
  public static FormaNotification? Create(string title, string body, bool isError = true, int? statusCode = null)
  {
    // Strips leading and trailing colons and spaces, so a body such as ": failed" reads as
    // "failed".
    body = body.Trim(':', ' ');
    if (statusCode == 401 || statusCode == 403)
      return new LogoutNotification();
    return new FormaNotification(title, body, isError);
  }


  /// <summary>
  /// Stored in the host notification under the key "Id" so that it can be found again later.
  /// </summary>
  internal readonly string Id;
  public bool IsError { get; }
  public string Title { get; private set; }
  public string Body { get; private set; }

  public string ShowButtonContent { get; private set; } = "Learn more";
  public bool TrimBodyText { get; private set; } = true;

  private const int maxDescriptionLength = 70;

  private bool isVisible = true;
  public bool IsVisible { get => isVisible; set => SetNotify(ref isVisible, value); }

  private FormaNotification(string title, string body, bool isError)
  {
    Id = Guid.NewGuid().ToString();
    Title = title;
    Body = body;
    IsError = isError;
    var n = new global::Rhino.Runtime.Notifications.Notification
    {
      Message = body,
      SeverityLevel = isError ? Notification.Severity.Error : Notification.Severity.Warning,
      Description = body.Length <= maxDescriptionLength ? body : body.Substring(0, maxDescriptionLength) + "...",
      Title = title,
      ConfirmButtonTitle = "Dismiss",
      CancelButtonTitle = "Close",
      ButtonClicked = Dismiss,
    };
    // This key is what GetRhinoNotification matches on; without it the notification can never be
    // shown or removed.
    n["Id"] = Id;
    // Replaces the description set above. A first line under 70 characters wins, then a body of
    // at most 70 characters, otherwise the body is cut to 70 characters plus "...". For example, a
    // 100-character body with no newline gives its first 70 characters and "...".
    var firstLine = body.IndexOf('\n');
    if (firstLine > 0 && firstLine < maxDescriptionLength)
      n.Description = body.Substring(0, firstLine);
    else if (body.Length <= maxDescriptionLength)
      n.Description = body;
    else
      n.Description = body.Substring(0, maxDescriptionLength) + "...";
    NotificationCenter.Notifications.Add(n);
  }

  private Notification? GetRhinoNotification()
  {
    return global::Rhino.Runtime.Notifications.NotificationCenter.Notifications.FirstOrDefault(n => Id == n["Id"]);
  }

  public void Dismiss(ButtonType bt)
  {
    if (bt != ButtonType.Confirm)
      return;
    // Removes this notification, the one whose button was clicked.
    MainVM.Instance.RemoveNotification(Id);
  }

  /// <summary>
  /// Show this notification immediately (it still must be added to the VM for this to be called).
  /// </summary>
  public virtual void Show() => GetRhinoNotification()?.ShowModal();

  /// <summary>
  /// This method must be called if a notification is removed from the View Model.
  /// </summary>
  public void RemoveRhinoNotification() 
  {
    var n = GetRhinoNotification();
    if (n != null)
      NotificationCenter.Notifications.Remove(n);
  }
}
