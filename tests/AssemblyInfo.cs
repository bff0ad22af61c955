// The app reads its data folder and server address from process-wide settings, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
