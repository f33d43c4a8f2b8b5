namespace Dalrenor.Core.Ui;

/// <summary>Order of the Home page's project list.</summary>
public enum HomeProjectSort
{
    LastOpened,
    Name,
    Duration,
    Size,
}

/// <summary>Layout of the Home page's project list.</summary>
public enum HomeViewMode
{
    Grid,
    List,
}
