/*
 * Checks a 31-byte reply against a checksum and extracts board, device and parameter identifiers
 * from it. It also reports whether the reply shows the Calderix board.
 */
using System;

namespace Calderix.Communication {

  internal class OptocoreReadSpecialReturn {

    const int INDEX_BOARDA = 21;
    const int INDEX_BOARDB = 22;

    const int INDEX_DEVID = 27;
    const int INDEX_PARID = 28;

    const int boardLineOut = 3;
    const int boardCalderix = 21;
    const int boardEmpty = 0xFF;

    bool validData;
    bool calderixNet;
    bool calderix;
    int devId;
    int parId;
    int boardA;
    int boardB;

    /// <summary>
    /// A length other than 31 or a checksum mismatch leaves every flag false, so ToString returns
    /// "no valid data". The checksum adds bytes 2 through 29 to a fixed seed, wrapping at 256, and
    /// is compared with byte 30.
    /// </summary>
    public OptocoreReadSpecialReturn(byte[] data) {
      if (data.Length == 31) {
        byte checkSum = 173;
        for (int c = 2; c < 30; c++) {
          checkSum += data[c];
        }

        if (checkSum == data[30]) {

          validData = true;

          boardA = data[INDEX_BOARDA];
          boardB = data[INDEX_BOARDB];
          devId = data[INDEX_DEVID];
          parId = data[INDEX_PARID];

          // The Calderix flags are set only when board A holds the Calderix board and board B is
          // empty.
          if (boardB == boardEmpty && boardA == boardCalderix) {
            calderixNet = true;
            calderix = true;
          }
        }
      }
    }

    public bool ValidData {
      get { return validData; }
    }

    public bool CalderixNet {
      get { return calderixNet; }
    }

    public override string ToString() {
      if (validData) {
        if (calderix) {
          return String.Format("Optocore (Calderix)", parId, devId);
        }
        else {
          return String.Format("Optocore", parId, devId);
        }
      }
      else {
        return "no valid data";
      }
    }
  }
}
