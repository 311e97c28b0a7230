namespace PeakSplitScreen;
