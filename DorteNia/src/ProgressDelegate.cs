namespace DorteNia
{
    // Progress of an audio extraction, 0..1.
    public delegate void ProgressDelegate(float p);
}
