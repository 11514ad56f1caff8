namespace TesQ.UI.ViewModels;
