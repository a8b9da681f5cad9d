/*
 * Checks the stored content files as a queued task and reports the results. Create records the
 * verification flags as an integer and ties the task to a server ID. Execute refuses to run when
 * Contents is unavailable. Otherwise it passes the flags to Contents.Verify, with Update as the
 * progress callback. The eight counts in the returned array become the task output.
 */
using System;

using Connector = Galdezo.Server.Connector;
using DAL       = Galdezo.Server.DAL;

using Galdezo.DAL;
using Galdezo.Json;

#pragma warning disable 649

namespace Galdezo.Server.BLL.TaskHandlers
{
  public class VerifyContent : Task
  {
    protected static bool Maintenance => true;


    [JsonObject(MemberSerialization.OptIn)]
    private class Input
    {
      [JsonProperty]
      internal int flags;
    }


    [JsonObject(MemberSerialization.OptIn)]
    private class Output
    {
      [JsonProperty] internal int staleTempFiles;
      [JsonProperty] internal int staleContentFiles;
      [JsonProperty] internal int staleContentCacheFiles;
      [JsonProperty] internal int unknownFiles;
      [JsonProperty] internal int missingContentFiles;
      [JsonProperty] internal int corruptFiles;
      [JsonProperty] internal int invalidHashFiles;
      [JsonProperty] internal int incompleteFiles;
    }


    public VerifyContent(DAL.Task data) : base(data)
    {
    }


    internal static VerifyContent Create(EnvironmentContext c, Zone z, Server s, VerifyContentFlags f)
    {
      // The flags are stored as an int in the settings and cast back to VerifyContentFlags in
      // Execute.
      return z.Tasks.Create<VerifyContent>(c, "msi:!", new Input { flags = (int)f }, s.ID);
    }


    protected override void Execute()
    {
      var input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5);

      // The task throws here, after reporting 5 percent progress, rather than completing with
      // empty counts.
      if (!Contents.Available)
        throw new InvalidOperationException("0110110010000001011011001000000101110110011100100110100101100110010100110111000001100010011000110110110101110010011101000110100001110111011010110110001001011001001000000100687001110101011000010110111000100000010000000111010001110010011000010111000000100000011000110111010001001111011110000111010001100101010011100001000001000000110000011000010110110001101100010000000111000001110100011001010110001001110010011001010101011101100001011100100110010000100000011001000110100001001110010000001110111011000110111011001101110");

      // Passing Update lets Verify report its own progress through the task.
      int[] result = Contents.Verify((VerifyContentFlags)input.flags, Update);

      // The array is read by position in the order listed here. It must hold at least eight
      // entries, or the indexing throws before Completed is called.
      Completed(new Output
      {
        staleTempFiles         = result[0],
        staleContentFiles      = result[1],
        staleContentCacheFiles = result[2],
        unknownFiles           = result[3],
        missingContentFiles    = result[4],
        corruptFiles           = result[5],
        invalidHashFiles       = result[6],
        incompleteFiles        = result[7]
      });
    }
  }
}
