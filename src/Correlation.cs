/*
 * Gives each unit of work a new random Id and records the Id of the parent it came from, or
 * Guid.Empty when there is no parent.
 */
using System;

public class Correlation
{
    public Correlation(Correlation parentCorrelation)
    {
        Id = Guid.NewGuid();
        ParentId = parentCorrelation?.Id ?? Guid.Empty;
    }
    public Correlation()
    {
        Id = Guid.NewGuid();
        ParentId = Guid.Empty;
    }

    public Guid Id { get; set; }
    public Guid ParentId { get; set; }
}
