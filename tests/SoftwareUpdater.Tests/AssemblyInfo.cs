// Tests set process-wide environment variables (XDG_DATA_HOME, SOFTWAREUPDATER_BASE_URL), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
