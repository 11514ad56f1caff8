/*
 * Shows the alarms of all tasks in the alarm management window and lets the user delete them or
 * reload the list. Load fills Items from IQueueService.GetAllAlarms and hides alarms that have
 * already fired unless ShowAll is set. Each row is an AlarmListItemVm built from the alarm and its
 * task title. DeleteCommand removes the alarm through the queue service and then drops the row
 * from Items, so no reload is needed.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;

namespace TesQ.UI.ViewModels;

/// <summary>알람 관리창 항목 표시용</summary>
public class AlarmListItemVm : ViewModelBase
{
    public Guid AlarmId { get; init; }
    public Guid TaskId { get; init; }
    public string TaskTitle { get; init; } = "";
    public DateTime AlarmTime { get; init; }

    private bool _isTriggered;
    public bool IsTriggered
    {
        get => _isTriggered;
        // StatusText is computed from IsTriggered, so the binding must also be told that it
        // changed; without this call the status column would keep its old text.
        set { Set(ref _isTriggered, value); OnPropertyChanged(nameof(StatusText)); }
    }

    public string AlarmTimeDisplay => AlarmTime.ToString("yyyy-MM-dd HH:mm");
    public string StatusText => IsTriggered ? "발화됨" : "대기중";
}

/// <summary>알람 관리창 ViewModel</summary>
public class AlarmListViewModel : ViewModelBase
{
    private readonly IQueueService _queue;

    public ObservableCollection<AlarmListItemVm> Items { get; } = new();

    private bool _showAll = false;
    public bool ShowAll
    {
        get => _showAll;
        // Setting ShowAll rebuilds the list at once, so a bound checkbox filters without a
        // separate refresh.
        set { Set(ref _showAll, value); Load(); }
    }

    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    public AlarmListViewModel(IQueueService queue)
    {
        _queue = queue;

        DeleteCommand = new RelayCommand(param =>
        {
            if (param is not AlarmListItemVm item) return;
            try
            {
                // The alarm is deleted through its task id, and the row leaves Items only if this
                // call returns without throwing.
                _queue.DeleteAlarm(item.TaskId);
                Items.Remove(item);
            }
            catch (Exception ex) { ex.Handling(); }
        });

        RefreshCommand = new RelayCommand(() => Load());
    }

    public void Load()
    {
        try
        {
            // Items is cleared before the query, so if GetAllAlarms throws, the list stays empty
            // and the error goes to Handling.
            Items.Clear();
            var all = _queue.GetAllAlarms();
            foreach (var (alarm, title) in all)
            {
                // Fired alarms are skipped unless ShowAll is on, while pending alarms are always
                // listed.
                if (!_showAll && alarm.IsTriggered) continue;
                Items.Add(new AlarmListItemVm
                {
                    AlarmId = alarm.Id,
                    TaskId = alarm.TaskId,
                    TaskTitle = title,
                    AlarmTime = alarm.AlarmTime,
                    IsTriggered = alarm.IsTriggered,
                });
            }
        }
        catch (Exception ex) { ex.Handling(); }
    }
}
