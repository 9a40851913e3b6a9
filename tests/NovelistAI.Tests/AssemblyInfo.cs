/*
 * The App keeps static state (ProjectListViewModel's instance and events, the activation event,
 * Dapper's type handlers), so test classes run one after another.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]
