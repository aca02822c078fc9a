/// <summary>
/// Counts uses of five named tools in static counters that Record increments and Snapshot reports
/// as one anonymous object.
/// </summary>
internal static class BridgeToolMetrics {
    private static int reads;
    private static int writes;
    private static int lists;
    private static int searches;
    private static int imageReturns;

    /// <summary>
    /// Matches names exactly and case-sensitively; any other name, null included, changes no
    /// counter.
    /// </summary>
    public static void Record(string name) {
        switch (name) {
            case "daltalor_read_text": reads++; break;
            case "daltalor_write_text": writes++; break;
            case "daltalor_list": lists++; break;
            case "daltalor_search_text": searches++; break;
            case "daltalor_return_render_image": imageReturns++; break;
        }
    }

    /// <summary>
    /// Copies the current counts, so the returned object stays fixed when Record is called later.
    /// </summary>
    public static object Snapshot() => new {
        read = reads,
        write = writes,
        list = lists,
        search = searches,
        image = imageReturns
    };
}
