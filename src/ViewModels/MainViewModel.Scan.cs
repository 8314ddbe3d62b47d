namespace CardScanSeller.ViewModels;

/// <summary>Batch scanning, the AI queue, work steps and the scan history (JOBS § D).</summary>
public partial class MainViewModel
{
    public WorkStep CurrentStep => throw new NotImplementedException("JOBS § D");

    private void BatchScan() => throw new NotImplementedException("JOBS § D");
    private Task RunQueueAsync() => throw new NotImplementedException("JOBS § D");
    private Task AutoFill(Card? card) => throw new NotImplementedException("JOBS § D");
    private Task SuggestPrice(Card? card) => throw new NotImplementedException("JOBS § D");
    private void OpenSoldComps() => throw new NotImplementedException("JOBS § D");
    private void DoCurrentStep() => throw new NotImplementedException("JOBS § D");
    private void DoStepSecondary() => throw new NotImplementedException("JOBS § D");
    private void PullToEdit(IEnumerable<Card> cards) => throw new NotImplementedException("JOBS § D");
    private void RefreshScanHistory() => throw new NotImplementedException("JOBS § D");
}
