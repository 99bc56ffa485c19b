// The tests set BUCKETWATCH_DATA for the whole process, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
