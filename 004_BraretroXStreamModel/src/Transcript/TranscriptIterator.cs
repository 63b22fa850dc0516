/*
 * Declares a class whose constructor accepts a transcript and keeps nothing.
 */
using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model.Transcript {
  public class TranscriptIterator {
    public TranscriptIterator(Transcript t) {
    }
    }
  }
