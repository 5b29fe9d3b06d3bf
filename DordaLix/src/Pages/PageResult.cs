/*
 * Defines what a page exposes to its host: a validation call, a current PageStatus, an optional
 * PendingJobs action, and events. Through these events the page hands actions with a process title
 * to the host, sets next, prior and install enablement, reports status changes, and changes the
 * next button's visibility and text.
 */
using System;
using System.Windows.Controls;

namespace DordaLix.Pages
{
    public interface IPageResult
    {
        System.Action PendingJobs { get; }
        event DoAction OnAction;
        event DoAction2 OnAction2;
        event DoAction3 OnAction3;
        event PageStatusChange OnPageStatusChanged;
        event DoChangeNextVisibleAndText DoChangeNextVisibleAndText;
        bool Validate();
        PageStatus PageState { get; }
    }
    public delegate void DoAction(Action Action, string ProcessTitle);
    public delegate void DoAction2(Action<bool> Action, string ProcessTitle);
    public delegate void DoAction3(Action<bool> Action, bool NextEnbl, bool PriorEnbl, bool InstallEnbl);
    public delegate void PageStatusChange(Page Page, PageStatus Status);
    public delegate void DoChangeNextVisibleAndText(bool b, string ProcessTitle);
    public enum PageStatus
    {
        Default,
        InProgress,
        Finish
    }
}
