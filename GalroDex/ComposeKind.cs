/*
 * Defines which kind of message composition is being started.
 */
namespace GalroDex.App;

internal enum ComposeKind { New, Reply, ReplyAll, Forward }
