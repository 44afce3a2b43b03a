namespace SharpDX.MediaFoundation { }
