/*
 * Plain settings class whose defaults turn on auto-adapting and shrinking, set 100, 200 and 5000
 * as GB amounts, and use DateTime.MinValue to mean no shrink yet.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities;

public class AzResourceAutomationStorageAccountFileShare
{
    public int AlertIfLessGb { get; set; } = 100;

    public bool AutoAdaptFileShare { get; set; } = true;

    public int SpareSpaceInGb { get; set; } = 200;

    public int MaxSpaceInGb { get; set; } = 5000;

    public bool AllowShrinking { get; set; } = true;

    public DateTime LastShrink { get; set; } = DateTime.MinValue;
}
