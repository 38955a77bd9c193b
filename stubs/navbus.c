/* Stand-in for navbus.dll, the maker's native bus library, and the bus board (the VNIB) behind
   it, which are not here. The board opens once: Start fails while already started. DataIn hands
   the bytes straight back through the registered callback while started, as if the bus answered. */

typedef void (*DataCallbackProc)(void *data, int length);

static DataCallbackProc mDataCallback;
static int mStarted;

int Start(void)
{
    if (mStarted)
        return 0;
    mStarted = 1;
    return 1;
}

void Stop(void)
{
    mStarted = 0;
}

void RegisterDataCallback(DataCallbackProc dataCallback)
{
    mDataCallback = dataCallback;
}

void DataIn(unsigned char *data, unsigned short length)
{
    if (mStarted && mDataCallback)
        mDataCallback(data, length);
}
