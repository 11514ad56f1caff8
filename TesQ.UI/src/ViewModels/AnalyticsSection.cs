/*
 * Names the two analytics sections: statistics and the focus log.
 */
namespace TesQ.UI.ViewModels;

public enum AnalyticsSection
{
    Stats,
    FocusLog
}
