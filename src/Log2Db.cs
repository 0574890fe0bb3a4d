/*
 * Delegate type for a callback that takes one Log message and returns nothing.
 */
using HydraShared;
using HydraShared.Entities;

public delegate void Log2Db(Log message);
