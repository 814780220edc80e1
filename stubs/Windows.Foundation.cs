// Stand-in for Windows.Foundation (net10.0 only): the event delegate of the media sessions.
namespace Windows.Foundation;

internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
