using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using System;


/// <summary>
/// Logging extensions to simply logging given CallerMemberName by Logger in overridable manner!
/// Also handle Hydra specific Correlation and Scene markers/data to be passed into the logger messages in variable way!
/// </summary>
public static class ILoggerExtensions
{
    /// <summary>
    /// This template is appended to a message that has already been escaped. Its two placeholders
    /// take the values in the order parent id, then id, so the object array built next to each use
    /// must keep that order.
    /// </summary>
    private const string ExCorrelationObj = "\n[CorrelationParentId:{CorrelationParentId} CorrelationId:{CorrelationId}]";
    /// <summary>
    /// This template takes scene, parent id and id in that order, matching the three-item arrays
    /// the callers build. The leading newline puts the identifiers on their own line under the
    /// message text.
    /// </summary>
    private const string ExSceneCorrelationObj = "\n[Scene:{Scene} CorrelationParentId:{CorrelationParentId} CorrelationId:{CorrelationId}]";
    private const string ExSceneSourceCorrelationObj = "\n[Scene:{Scene} Source:{Source} CorrelationParentId:{CorrelationParentId} CorrelationId:{CorrelationId}]";

    #region Logger Extensions with CallerMemberName

    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogInformation(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The message is passed by ref because the helper rewrites it by adding the caller prefix
        // and, when there are no args, escaping it. The rewritten text must be the one sent to
        // Log.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        // The array returned by the helper, not the original args, must be passed here, since the
        // template now has one more placeholder than the caller wrote.
        logger.Log(LogLevel.Information, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogInformation(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // Same contract as the other plain overloads: the number of placeholders in the message
        // must equal args.Length, or must be zero with args null or empty.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Information, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogInformation(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The exception goes to Log separately and is not part of the template values.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Information, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogInformation(this ILogger logger, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // When called with only a string, args defaults to null, so any braces in the text are
        // printed literally.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Information, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogInformation(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // A null correlation is replaced with a default instance, so the parent id and id still
        // fill their placeholder slots and the placeholder count stays the same.
        if (correlation == null)
            correlation = new();

        // The caller's text is escaped first because these overloads take no user values. Only the
        // appended scene and correlation placeholders, plus the caller name, are bound.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        // scene is dereferenced directly, so callers must pass a non-null Scene. Only correlation
        // gets a default.
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Information, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogInformation(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // Job overloads have no null default, so job must be non-null. Its Scene,
        // CorrelationParentId and CorrelationId fill the three scene-template slots in order.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        // The array order matches the placeholders in ExSceneCorrelationObj. Reordering either one
        // swaps the labels in the output.
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Information, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogInformation with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogInformation(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The null default keeps the two correlation placeholders bound, so the entry is still
        // written in the same shape.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        // Only the two correlation placeholders are appended, so exactly two values follow the
        // caller name.
        message += ExCorrelationObj;
        // The final values are memberName, ParentId and Id, matching "[{CallerMethod}]", then
        // {CorrelationParentId}, then {CorrelationId}.
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Information, message, arg);
    }



    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogDebug(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The Debug plain overloads follow the same rule: the helper adds one leading value, and
        // the message keeps its braces only when args has items.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Debug, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogDebug(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Debug, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogDebug(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Debug, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogDebug(this ILogger logger, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Debug, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogDebug(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // As with the Information overloads, a null correlation becomes a default instance, while
        // scene must be non-null.
        if (correlation == null)
            correlation = new();

        // Escaping comes before the template is appended, so only the appended placeholders stay
        // live.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Debug, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogDebug(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // job must be non-null, and its three fields bind in scene, parent id, id order.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Debug, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogDebug with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogDebug(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        if (correlation == null)
            correlation = new();

        // Escaping comes first, then the two correlation placeholders are appended.
        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Debug, message, arg);
    }



    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogTrace(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The Trace plain overloads have the same args contract as the Information ones.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Trace, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogTrace(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Trace, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogTrace(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Trace, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogTrace(this ILogger logger, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Trace, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogTrace(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // A null correlation is defaulted so the three scene-template slots are always filled.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Trace, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogTrace(this ILogger logger, Exception exception, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant. The exception is passed beside the template, and the
        // value order is the same as the overload without an exception.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Trace, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogTrace(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // job must be non-null. Its fields fill the scene template in order.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Trace, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogTrace(this ILogger logger, Exception exception, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The same layout is used with the exception passed to Log.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Trace, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogTrace(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The correlation default keeps two values after the caller name.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Trace, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogTrace with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogTrace(this ILogger logger, Exception exception, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the correlation-only template.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Trace, exception, message, arg);
    }




    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogWarning(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The Warning plain overloads follow the same placeholder-count contract.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Warning, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogWarning(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Warning, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogWarning(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Warning, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogWarning(this ILogger logger, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Warning, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogWarning(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // A null correlation is defaulted, while scene must be non-null.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Warning, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogWarning(this ILogger logger, Exception exception, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant. The values are memberName, scene.Id, ParentId and Id.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Warning, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogWarning(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // job must be non-null.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Warning, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogWarning(this ILogger logger, Exception exception, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the Job overload.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Warning, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogWarning(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The correlation default keeps the template slots bound.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Warning, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogWarning with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogWarning(this ILogger logger, Exception exception, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the correlation-only template.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Warning, exception, message, arg);
    }



    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogError(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The Error plain overloads follow the same placeholder-count contract.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Error, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogError(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Error, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogError(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    public static void LogError(this ILogger logger, string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This overload has no args parameter, so null is always passed and the message braces are
        // always escaped. The entry reads "[member] text".
        object[] arg = BuildMessageForCallerMemberName(ref message, null, memberName);
        logger.Log(LogLevel.Error, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogError(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // A null correlation is defaulted, while scene must be non-null.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Error, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogError(this ILogger logger, Exception exception, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant with the same value order.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    public static void LogError(this ILogger logger, Exception exception, string message, Scene scene, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // Without a Correlation, Guid.Empty fills both correlation slots so the shared scene
        // template still gets all three values.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        // The output shows all-zero correlation ids, so the entry keeps the same shape as
        // correlated entries. scene must be non-null.
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, Guid.Empty, Guid.Empty }, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="sceneId">Scene Id to add to the message formats</param>
    public static void LogError(this ILogger logger, Exception exception, string message, Guid sceneId, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // Same as the Scene overload, but the Guid is used directly as the scene value, so no null
        // check is involved.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        // The values are memberName, sceneId, Guid.Empty and Guid.Empty, binding to CallerMethod,
        // Scene, CorrelationParentId and CorrelationId.
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { sceneId, Guid.Empty, Guid.Empty }, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogError(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // job must be non-null. Its fields bind scene, parent id and id in order.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Error, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogError(this ILogger logger, Exception exception, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the Job overload.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogError(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The correlation default keeps both correlation values present.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Error, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogError with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogError(this ILogger logger, Exception exception, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the correlation-only template.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Error, exception, message, arg);
    }



    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogCritical(this ILogger logger, EventId eventId, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The Critical plain overloads follow the same placeholder-count contract.
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Critical, eventId, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="eventId">The event id associated with the log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogCritical(this ILogger logger, EventId eventId, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Critical, eventId, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogCritical(this ILogger logger, Exception exception, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Critical, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName built in
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public static void LogCritical(this ILogger logger, string message, object[] args = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        object[] arg = BuildMessageForCallerMemberName(ref message, args, memberName);
        logger.Log(LogLevel.Critical, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogCritical(this ILogger logger, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // A null correlation is defaulted, while scene must be non-null.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Critical, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="scene">Scene to add to the message formats</param>
    /// <param name="correlation">Correlation to add to the message format</param>
    public static void LogCritical(this ILogger logger, Exception exception, string message, Scene scene, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant with the same value order.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { scene.Id, correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Critical, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogCritical(this ILogger logger, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // job must be non-null.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Critical, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Scene/Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="job">Job to use for Scene Id and Correlation</param>
    public static void LogCritical(this ILogger logger, Exception exception, string message, Job job, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the Job overload.
        EscapeMessage(ref message);
        message += ExSceneCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { job.Scene, job.CorrelationParentId, job.CorrelationId }, memberName);
        logger.Log(LogLevel.Critical, exception, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogCritical(this ILogger logger, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // The correlation default keeps both correlation values present.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Critical, message, arg);
    }


    /// <summary>
    /// Extends logger to have updated LogCritical with CallerMemberName & Correlation added to the message format
    /// </summary>
    /// <param name="logger">ILogger type logger that the extension works off</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="correlation">Correlation object to add to the message formats</param>
    public static void LogCritical(this ILogger logger, Exception exception, string message, Correlation correlation, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        // This is the exception variant of the correlation-only template.
        if (correlation == null)
            correlation = new();

        EscapeMessage(ref message);
        message += ExCorrelationObj;
        object[] arg = BuildMessageForCallerMemberName(ref message, new object[] { correlation.ParentId, correlation.Id }, memberName);
        logger.Log(LogLevel.Critical, exception, message, arg);
    }


    #endregion Logger Extensions with CallerMemberName


    #region Logger Extension Helper Methods

    /// <summary>
    /// Escape the message with braces!
    /// </summary>
    /// <param name="message">Format string of the log message.</param>
    private static void EscapeMessage(ref string message)
    {
        // This makes every brace in the caller's text literal, so text such as JSON or a Guid in
        // braces cannot be read as a placeholder. It must run before a template constant is
        // appended, or the appended placeholders would be escaped as well.
        message = message.Replace("{", "{{").Replace("}", "}}");
    }


    /// <summary>
    /// Build objects array for ILogger implementations to consume, handles when a proper Log implementation needs memberName to be added to the message and array of objects
    /// This shallow copies args, if it isn't null or empty, to a new object array that is 1 longer than args, then inserts memberName to the first position
    /// * NOTE:  Logger uses "string format template" also known as "message template" https://docs.microsoft.com/en-us/dotnet/core/extensions/logging?tabs=command-line#log-message-template-named-placeholders
    /// So it also adds a named placeholder to be replaced like {CallerMethod} and adds the value, as part of the shallow copied collection, memberName, as the first item in the collection of parameters
    /// * NOTE:  If you DO NOT add an extra string token like above, your memberName will end up as part of your message! 
    /// </summary>
    /// <param name="message">Format string of the log message.</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    /// <param name="memberName">Calling member method name to be included in the parameter list</param>
    /// <returns>new shallow copied objects array that includes memberName as an additional item in the same format as the args object array</returns>
    private static object[] BuildMessageForCallerMemberName(ref string message, object[] args, string memberName)
    {
        // The returned array is always exactly one longer than args, because slot 0 is reserved
        // for the caller name. For example, args of length 3 gives an array of length 4, and null
        // or empty args gives length 1.
        object[] arg;
        arg = new object[(args != null ? args.Length : 0) + 1];

        // * NOTE: The collection values are then allocated to a specific positional index, to map to the collection indexes lookups so values are replaced properly in string formats
        arg[0] = memberName;    //add membername to the collection of parameters!

        // User values shift right by one so they still line up with the user's own placeholders,
        // which now come after {CallerMethod}. For example, "Rendered {Frame}" with args [42] and
        // member "Run" becomes values ["Run", 42] for the template "[{CallerMethod}] Rendered
        // {Frame}".
        if (args != null
            && args.Length > 0)
            for (int i = 0; i < args.Length; i++)
                arg[i + 1] = args[i];

        //IF Arguments param is null OR Empty, we need to IGNORE the Microsoft's default "string format using named placeholders using template/collection of parameters"
        // we want to do regular "string.format using indexed actual variables" so we must escape the message properly for "Literal" opening and closing brackets "{}" by replacing both with doubles
        if ((args == null
            || args.Length == 0)
            && arg.Length <= 1)
            message = message.Replace("{", "{{").Replace("}", "}}");

        // The prefix is added only after escaping. If the order were reversed, {CallerMethod}
        // would be doubled into a literal and the caller name would shift into the first user
        // placeholder.
        message = "[{CallerMethod}] " + message;

        return arg;
    }

    #endregion Logger Extension Helper Methods

}
