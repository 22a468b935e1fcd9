// The plug-in keeps its document, managers and conduits in process-wide statics (SyrarixData, the
// stand-in host), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
