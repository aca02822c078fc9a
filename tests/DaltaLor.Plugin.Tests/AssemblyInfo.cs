// Each test drives a Mono host with timers and file watchers; run one at a time so timing holds on a small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
