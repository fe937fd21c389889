static class Asterisk
{
    public static void Start(int port) { }
}
