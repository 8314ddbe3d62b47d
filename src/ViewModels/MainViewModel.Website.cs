namespace CardScanSeller.ViewModels;

/// <summary>Website publishing, grades, phone import, offers, plan info and the background sync (JOBS § F).</summary>
public partial class MainViewModel
{
    private Task PublishToWebsite(Card? card) => throw new NotImplementedException("JOBS § F");
    private Task PullTellero() => throw new NotImplementedException("JOBS § F");
    private Task SubmitToGrade() => throw new NotImplementedException("JOBS § F");
    private Task ImportFromPhone() => throw new NotImplementedException("JOBS § F");
    private void ShowTelleroOffers() => throw new NotImplementedException("JOBS § F");
    private Task ShowPlanInfo() => throw new NotImplementedException("JOBS § F");
    private void StartAutoSync() => throw new NotImplementedException("JOBS § F");
}
