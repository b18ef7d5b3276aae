namespace QuietVoice
{
    /// <summary>
    /// Turns the low-level hook's key events into taps of one key: a press and release of the
    /// configured key with no other key pressed while it is held.
    /// </summary>
    internal sealed class ShortcutTapDetector
    {
        private bool pressed, spoiled;

        public void Reset()
        {
            pressed = false;
            spoiled = false;
        }

        public bool Handle(uint vkCode, bool down, bool up, uint configured)
        {
            if (vkCode != configured)
            {
                // Another key during the press makes it a combination, not a tap.
                if (down && pressed) spoiled = true;
                return false;
            }
            if (down)
            {
                // Auto-repeat sends further downs while the key is held; they keep the press.
                if (!pressed) spoiled = false;
                pressed = true;
                return false;
            }
            if (!up || !pressed) return false;
            bool tap = !spoiled;
            Reset();
            return tap;
        }
    }
}
