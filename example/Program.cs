// placeholder, replaced by the example helper
static class Program { static void Main() { } }
