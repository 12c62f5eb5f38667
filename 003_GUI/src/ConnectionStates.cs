/*
 * Drives a WinForms panel that lists the steps of a VPN connection, with a result icon and result
 * label beside each step label. Each ConnectionState object is shared by three connection types
 * whose tables order the same states differently, so each state keeps one row number per type plus
 * the row for the type currently shown. The constructor builds one stack of controls per type in
 * the same group box, and ShowStates makes only one stack visible and points the mStatus arrays at
 * it. SetState handles each notification: it switches type on INIT results, marks jumped-over rows
 * Skipped, sets the row result and moves the bold marker. After a failure it blocks later updates
 * until an OK or an INIT with STARTED arrives, and HandleBufferedStateUpdate replays a known state
 * through the same calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GUI {
  internal class ConnectionStates {
    /// <summary>
    /// One connection step with a row per connection type; mIndexes holds those rows, and
    /// mCurrentIndex holds the row for the type last passed to SetCurrentIndex.
    /// </summary>
    public class ConnectionState {
      private readonly Int32 mEnumValue;
      private readonly String mEnumName;
      private readonly String mDescription;

      /// <summary>
      /// Stays -1 for a state with no row in the shown type, such as CURRENT, whose per-type rows
      /// are never set.
      /// </summary>
      private Int32 mCurrentIndex;
      /// <summary>
      /// Indexed like VpnConnectionStatesTable, one slot per connection type; -1 means the state
      /// has not been placed for that type.
      /// </summary>
      private readonly Int32[] mIndexes = new Int32[IKE_VERSION_COUNT];

      public ConnectionState(Int32 pEnumValue, String pEnumName) {
        this.mEnumValue = pEnumValue;
        this.mEnumName = pEnumName;

        for (int i = 0; i < mIndexes.Length; i++) {
          mIndexes[i] = -1;
        }
        this.mCurrentIndex = -1;
      }

      public ConnectionState(Int32 pEnumValue, String pEnumName, String pDescription)
        : this(pEnumValue, pEnumName) {
        this.mDescription = pDescription;
      }

      public Int32 EnumValue {
        get { return this.mEnumValue; }
      }

      public String EnumName {
        get { return this.mEnumName; }
      }

      public String Description {
        get { return this.mDescription; }
      }

      public Int32 Index {
        get {
          // The -1 is only logged and then returned unchanged to the caller.
          if (mCurrentIndex == -1) {
            GuiCommon.LogMessage("Current index invalid for state " + mEnumName);
          }
          return mCurrentIndex;
        }
      }

      public Int32 GetIndex(Int32 ikeIndex) {
        return mIndexes[ikeIndex];
      }

      public void SetIndex(Int32 ikeIndex, Int32 stateIndex) {
        mIndexes[ikeIndex] = stateIndex;
      }

      /// <summary>
      /// Must follow SetIndex for that type; ShowStates calls it for every state in the chosen
      /// table so that Index follows the visible rows.
      /// </summary>
      public void SetCurrentIndex(Int32 ikeIndex) {
        mCurrentIndex = mIndexes[ikeIndex];
      }

      public override String ToString() {
        return mEnumName;
      }
    }

    /// <summary>
    /// Static initializers run in textual order, so the states below get enum values INIT 0, AUTH
    /// 1, CFG 2, VIP_GET 3, TUNNEL 4, VIP_UP 5, NONE 6, CURRENT 7.
    /// </summary>
    private static Int32 mConnStateCount = 0;
    public static ConnectionState CONN_STATE_INIT = new ConnectionState(mConnStateCount++, "INIT", "Initiating VPN Connection");
    public static ConnectionState CONN_STATE_AUTH = new ConnectionState(mConnStateCount++, "AUTH", "Authenticating Connection");
    public static ConnectionState CONN_STATE_CFG = new ConnectionState(mConnStateCount++, "CFG", "Verifying Configuration");
    public static ConnectionState CONN_STATE_VIP_GET = new ConnectionState(mConnStateCount++, "VIP_GET", "Acquiring Virtual IP Address");
    public static ConnectionState CONN_STATE_TUNNEL = new ConnectionState(mConnStateCount++, "TUNNEL", "Establishing VPN Connection");
    public static ConnectionState CONN_STATE_VIP_UP = new ConnectionState(mConnStateCount++, "VIP_UP", "Enabling Virtual IP Address");
    /// <summary>
    /// NONE and CURRENT carry no description because they are markers, not displayed rows.
    /// </summary>
    public static ConnectionState CONN_STATE_NONE = new ConnectionState(mConnStateCount++, "NONE");
    public static ConnectionState CONN_STATE_CURRENT = new ConnectionState(mConnStateCount++, "CURRENT");
    /// <summary>
    /// Listed in enum-value order, so SetState and HandleBufferedStateUpdate look a state up
    /// directly by its EnumValue.
    /// </summary>
    public static ConnectionState[] VpnConnectionStates = new ConnectionState[] { CONN_STATE_INIT, CONN_STATE_AUTH, CONN_STATE_CFG, CONN_STATE_VIP_GET, CONN_STATE_TUNNEL, CONN_STATE_VIP_UP, CONN_STATE_NONE, CONN_STATE_CURRENT };

    // IKE version order is relevant, the index is used as array offset and as index to mIndexes, must be contiguous
    private static ConnectionState[] VpnConnectionStatesIkev1 = new ConnectionState[] { CONN_STATE_INIT, CONN_STATE_AUTH, CONN_STATE_CFG, CONN_STATE_VIP_GET, CONN_STATE_TUNNEL, CONN_STATE_VIP_UP, CONN_STATE_NONE, CONN_STATE_CURRENT };
    /// <summary>
    /// IKEv2 puts VIP_GET before CFG, so CFG is row 3 here but row 2 for IKEv1.
    /// </summary>
    private static ConnectionState[] VpnConnectionStatesIkev2 = new ConnectionState[] { CONN_STATE_INIT, CONN_STATE_AUTH, CONN_STATE_VIP_GET, CONN_STATE_CFG, CONN_STATE_TUNNEL, CONN_STATE_VIP_UP, CONN_STATE_NONE, CONN_STATE_CURRENT };
    /// <summary>
    /// SSL moves TUNNEL to row 1, which shifts AUTH, CFG and VIP_GET down one row each.
    /// </summary>
    private static ConnectionState[] VpnConnectionStatesSsl = new ConnectionState[] { CONN_STATE_INIT, CONN_STATE_TUNNEL, CONN_STATE_AUTH, CONN_STATE_CFG, CONN_STATE_VIP_GET, CONN_STATE_VIP_UP, CONN_STATE_NONE, CONN_STATE_CURRENT };

    /// <summary>
    /// Indexed by the integer value of GuiDefs.ConnectionType, so the IKEv1, IKEv2, SSL order must
    /// match those values; in each inner table positions 0 to 5 are displayed rows, 6 is NONE and 7
    /// is CURRENT.
    /// </summary>
    private static ConnectionState[][] VpnConnectionStatesTable = new ConnectionState[][] { VpnConnectionStatesIkev1, VpnConnectionStatesIkev2, VpnConnectionStatesSsl };


    /// <summary>
    /// Number of displayed rows; NONE gets row 6, one past the last control, so code tests for NONE
    /// before indexing.
    /// </summary>
    private const Int32 CONNECTION_STATE_COUNT = 6;
    private const Int32 IKE_VERSION_COUNT = 3;

    private Label[] mStatusStateLabels;
    private Label[] mStatusResultLabels;
    private PictureBox[] mStatusResultIcons;

    /// <summary>
    /// One control array per connection type, each with CONNECTION_STATE_COUNT entries; the mStatus
    /// arrays above refer to the entry for the shown type.
    /// </summary>
    private static Label[][] mIkeStatusStateLabels = new Label[IKE_VERSION_COUNT][];
    private static Label[][] mIkeStatusResultLabels = new Label[IKE_VERSION_COUNT][];
    private static PictureBox[][] mIkeStatusResultIcons = new PictureBox[IKE_VERSION_COUNT][];
    /// <summary>
    /// Last activated state, whose Index is the row SetState compares against; starting at NONE,
    /// row 6, means the first notification never marks rows Skipped.
    /// </summary>
    private ConnectionState mState = CONN_STATE_NONE;
    private GuiDefs.VpnConnectionStateResult mStateResult = GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK;
    /// <summary>
    /// Starts at -1 so that the constructor's first ShowStates call is never a no-op.
    /// </summary>
    private Int32 mConnectionTypeIndex = -1;

    private const Int32 ICON_X = 10;
    private const Int32 ICON_Y_OFFSET = -2;
    private const Int32 LABEL_STATE_X = 30;
    private const Int32 LABEL_RESULT_X = 0;
    private const Int32 LABEL_Y = 28;
    private const Int32 LABEL_Y_DIFF = 27;
    private const Int32 LABEL_RESULT_WIDTH = 0;
    private const Int32 LABEL_RESULT_HEIGHT = 13;

    private const String STATE_RESULT_NONE = "";
    private const String STATE_RESULT_OK = "OK";
    private const String STATE_RESULT_FAILED = "Failed";
    private const String STATE_RESULT_SKIPPED = "Skipped";


    private Image mImgNone;
    private Image mImgOk;
    private Image mImgFail;
    private Image mImgRunning;
    private Image mImgOkGray;
    private Image mImgFailGray;
    private GroupBox mGrpStates;

    /// <summary>
    /// Set by a failure or a disable; while set, SetState drops every notification except INIT
    /// results, OK, and INIT with STARTED.
    /// </summary>
    private bool mIgnoreStateUpdates = false;


    public ConnectionStates(GroupBox container, SizeF autoScaleFactor) {
      mGrpStates = container;

      mImgNone = MainResources.none;
      mImgOk = General.Utils.GetImageFromIcon(MainResources.check_mark, GuiDefs.ICON_SIZE, autoScaleFactor);
      mImgFail = General.Utils.GetImageFromIcon(MainResources.failed, GuiDefs.ICON_SIZE, autoScaleFactor);
      mImgRunning = General.Utils.GetImageFromIcon(MainResources.continue_rule_base_action, GuiDefs.ICON_SIZE, autoScaleFactor);
      // The gray copies are shown by EnableConnectionStates(false, false) for rows that already
      // show OK, Failed or Skipped.
      mImgOkGray = General.Utils.ConvertToGrayScale((Bitmap)mImgOk);
      mImgFailGray = General.Utils.ConvertToGrayScale((Bitmap)mImgFail);

      int iconSize = (Int32)(GuiDefs.ICON_SIZE * autoScaleFactor.Height);

      // Design coordinates are multiplied by the scale factor; at 1.0, row j sits at y = 28 + 27 *
      // j, so row 2 is at 82 and its icon at 80.
      Int32 yBase = (Int32)(LABEL_Y * autoScaleFactor.Height);
      Int32 yDiff = (Int32)(LABEL_Y_DIFF * autoScaleFactor.Height);
      Int32 labelX = (Int32)(LABEL_STATE_X * autoScaleFactor.Width);
      Int32 iconX = (Int32)(ICON_X * autoScaleFactor.Width);

      // Ike state labels and label/icons for results
      for (Int32 i = 0; i < IKE_VERSION_COUNT; i++) {
        mIkeStatusResultLabels[i] = new Label[CONNECTION_STATE_COUNT];
        mIkeStatusResultIcons[i] = new PictureBox[CONNECTION_STATE_COUNT];
        mIkeStatusStateLabels[i] = new Label[CONNECTION_STATE_COUNT];

        // The null check ends the loop early for a shorter table; SetIndex then records row j of
        // type i on the shared state.
        for (Int32 j = 0; (j < CONNECTION_STATE_COUNT) && (VpnConnectionStatesTable[i][j] != null); j++) {
          ConnectionState connState = VpnConnectionStatesTable[i][j];
          connState.SetIndex(i, j);

          Int32 yLoc = yBase + j * yDiff;

          mIkeStatusResultIcons[i][j] = new PictureBox();
          ((System.ComponentModel.ISupportInitialize)(mIkeStatusResultIcons[i][j])).BeginInit();
          mIkeStatusResultIcons[i][j].BackgroundImage = mImgNone;
          mIkeStatusResultIcons[i][j].BackgroundImageLayout = ImageLayout.Stretch;
          mIkeStatusResultIcons[i][j].Location = new Point(iconX, yLoc + ICON_Y_OFFSET);
          mIkeStatusResultIcons[i][j].Size = new Size(iconSize, iconSize);
          ((System.ComponentModel.ISupportInitialize)(mIkeStatusResultIcons[i][j])).EndInit();
          // The three types' controls share the same positions in the group box, and only their
          // visibility separates them.
          mGrpStates.Controls.Add(mIkeStatusResultIcons[i][j]);

          mIkeStatusResultLabels[i][j] = new Label();
          mIkeStatusResultLabels[i][j].Size = new Size(LABEL_RESULT_WIDTH, LABEL_RESULT_HEIGHT);
          mIkeStatusResultLabels[i][j].Location = new Point(LABEL_RESULT_X, yLoc);
          mIkeStatusResultLabels[i][j].TextAlign = ContentAlignment.MiddleCenter;
          mGrpStates.Controls.Add(mIkeStatusResultLabels[i][j]);

          mIkeStatusStateLabels[i][j] = new Label();
          mIkeStatusStateLabels[i][j].AutoSize = true;
          mIkeStatusStateLabels[i][j].Location = new Point(labelX, yLoc);
          mIkeStatusStateLabels[i][j].Text = connState.Description;
          // State labels start disabled and are enabled when a result is set or the panel is
          // enabled.
          mIkeStatusStateLabels[i][j].Enabled = false;
          mGrpStates.Controls.Add(mIkeStatusStateLabels[i][j]);
        }
        // NONE takes row 6 for every type, so its Index is never -1 once ShowStates has run.
        VpnConnectionStatesTable[i][CONNECTION_STATE_COUNT].SetIndex(i, CONNECTION_STATE_COUNT);
      }
      // Shows the IKEv2 rows by default, which also fills the mStatus arrays that most other
      // methods read.
      ShowStates(GuiDefs.ConnectionType.IKEV2);
    }

    /**
     * Shows the states of the given connection type
     */
    public void ShowStates(GuiDefs.ConnectionType connectionType) {
      // A repeat call with the type already shown does nothing.
      if (mConnectionTypeIndex != (Int32)connectionType) {
        String msg = "";
        switch (connectionType) {
        case GuiDefs.ConnectionType.IKEV1: msg = "IKEv1"; break;
        case GuiDefs.ConnectionType.IKEV2: msg = "IKEv2"; break;
        case GuiDefs.ConnectionType.SSL: msg = "SSL"; break;
        }

        // While updates are blocked, a type switch is refused if the shown rows are still enabled;
        // on the first call the flag is false, so the && stops before the still-null
        // mStatusStateLabels is read.
        if (mIgnoreStateUpdates && areConnectionStatesEnabled()) {
          GuiCommon.LogMessage("Ignoring state change to " + msg);
          return;
        }

        GuiCommon.LogMessage("Showing " + msg + " states");
        // Repoints every shared state, including NONE, at its row for the new type; CURRENT gets
        // -1.
        foreach (ConnectionState connState in VpnConnectionStatesTable[(Int32)connectionType]) {
          connState.SetCurrentIndex((Int32)connectionType);
        }
        switch (connectionType) {
        case GuiDefs.ConnectionType.IKEV1:
          setStatesVisibility(1, false);
          setStatesVisibility(2, false);
          break;
        case GuiDefs.ConnectionType.IKEV2:
          setStatesVisibility(0, false);
          setStatesVisibility(2, false);
          break;
        case GuiDefs.ConnectionType.SSL:
          setStatesVisibility(0, false);
          setStatesVisibility(1, false);
          break;
        default:
          setStatesVisibility(0, false);
          setStatesVisibility(1, false);
          setStatesVisibility(2, false);
          break;
        }
        // The cast of connectionType serves as the table and control-array index here and in the
        // lines below.
        setStatesVisibility((Int32)connectionType, true);

        mStatusStateLabels = mIkeStatusStateLabels[(Int32)connectionType];
        mStatusResultLabels = mIkeStatusResultLabels[(Int32)connectionType];
        mStatusResultIcons = mIkeStatusResultIcons[(Int32)connectionType];

        mConnectionTypeIndex = (Int32)connectionType;
      }
    }

    /**
     * Set visible state of all controls for the specified IKE type
     */
    private void setStatesVisibility(Int32 ikeIndex, bool visible) {
      foreach (Label label in mIkeStatusStateLabels[ikeIndex]) {
        label.Visible = visible;
      }

      foreach (Label label in mIkeStatusResultLabels[ikeIndex]) {
        label.Visible = visible;
      }
      foreach (PictureBox icon in mIkeStatusResultIcons[ikeIndex]) {
        icon.Visible = visible;
      }
    }

    private bool areConnectionStatesEnabled() {
      // Treats row 0 of the shown type's state labels as the enabled flag for the whole panel.
      return mStatusStateLabels[0].Enabled;
    }

    /**
     * Activate (or de-activate) a connection state
     */
    public void ActivateState(ConnectionState state, bool bold) {
      GuiCommon.LogMessage("Activating state " + state + ", " + (bold ? "bold" : "normal") + " text");

      // Every row is made regular first, so at most one row is bold after the call.
      for (Int32 i = 0; i < mStatusStateLabels.Length; i++) {
        mStatusStateLabels[i].Font = new Font(mStatusStateLabels[i].Font, FontStyle.Regular);
      }

      if (bold) {
        // NONE's row 6 lies past the label array and is excluded, but NONE is still recorded as
        // mState below, leaving every row unbolded.
        if (!state.Equals(CONN_STATE_NONE)) {
          Label label = mStatusStateLabels[state.Index];
          label.Font = new Font(label.Font, FontStyle.Bold);
        }
      }

      this.mState = state;
    }

    /**
     * Set the result (OK/Fail/Skipped) of a connection state
     */
    public void SetStateResult(ConnectionState state, GuiDefs.VpnConnectionStateResult result) {
      // NONE has no row: a failure on it disables and clears every row of all types, and any other
      // result is ignored.
      if (state.Equals(CONN_STATE_NONE)) {
        if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL) {
          this.EnableConnectionStates(false, true);
        }
        return;
      }

      Int32 i = state.Index;
      // A Skipped result never overwrites a row that already shows text, so the skipping in
      // SetState leaves earlier OK or Failed results intact.
      if (mStatusResultLabels[i].Text != "" && result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_SKIPPED) {
        GuiCommon.LogMessage("State " + state + " already set, ignoring result " + result.ToString());
        return;
      }

      String txt = "";
      Color color = SystemColors.ControlText;
      Image image = mImgNone;
      Boolean enabled = true;
      switch (result) {
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK:
        txt = STATE_RESULT_OK;
        image = mImgOk;
        break;
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL:
        txt = STATE_RESULT_FAILED;
        color = Color.FromArgb(215, 45, 20);
        image = mImgFail;

        // Clear any result (failed state following a successful state)
        for (Int32 j = i + 1; j < CONNECTION_STATE_COUNT; j++) {
          // Uses the shown type's own table, so for IKEv1 a failure at AUTH, row 1, clears rows 2
          // to 5 and leaves them enabled.
          ResetState(VpnConnectionStatesTable[mConnectionTypeIndex][j], true, mConnectionTypeIndex);
        }
        break;
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_SKIPPED:
        txt = STATE_RESULT_SKIPPED;
        // Skipped shows the check icon but greys both labels; EnableConnectionStates later swaps
        // only the icon for such rows.
        image = mImgOk;
        enabled = false;
        break;
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT:
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV1:
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV2:
      // These results show the running icon with empty text; any result not listed keeps the
      // defaults, an empty row with no icon.
      case GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_STARTED:
        // Connector start
        image = mImgRunning;
        break;
      }

      mStatusResultLabels[i].Text = txt;
      mStatusResultLabels[i].ForeColor = color;
      mStatusResultIcons[i].BackgroundImage = image;

      // Only Skipped disables the row; every other result enables it.
      mStatusResultLabels[i].Enabled = enabled;
      mStatusStateLabels[i].Enabled = enabled;
    }

    /**
     * Resets the state (or reason) for bad gateway states. Called for all connection states following a failed state.
     */
    public void ResetState(ConnectionState state, bool enabled, Int32 ikeIndex) {
      if (state != null && !state.Equals(CONN_STATE_NONE)) {
        // Uses the row for ikeIndex rather than Index, so rows of hidden types can be reset too.
        Int32 index = state.GetIndex(ikeIndex);
        mIkeStatusStateLabels[ikeIndex][index].Font = new Font(mIkeStatusStateLabels[ikeIndex][index].Font, FontStyle.Regular);
        mIkeStatusStateLabels[ikeIndex][index].Enabled = enabled;
        mIkeStatusResultLabels[ikeIndex][index].Text = STATE_RESULT_NONE;
        mIkeStatusResultIcons[ikeIndex][index].BackgroundImage = mImgNone;
      }
    }

    /**
     * Enables/disables the connection state UI components
     */
    public void EnableConnectionStates(bool enabled, bool reset) {
      GuiCommon.LogMessage((enabled ? "Enabling" : "Disabling") + (reset ? " and reseting" : "") + " connection states");
      // With reset, row i of all three types is cleared, hidden stacks included; without it, only
      // the shown type is touched and each icon is chosen from the row's result text.
      for (Int32 i = 0; i < CONNECTION_STATE_COUNT; i++) {
        if (reset) {
          for (Int32 j = 0; j < IKE_VERSION_COUNT; j++) {
            ResetState(VpnConnectionStatesTable[j][i], enabled, j);
          }
        } else {
          switch (mStatusResultLabels[i].Text) {
          case STATE_RESULT_OK:
            mStatusResultIcons[i].BackgroundImage = enabled ? mImgOk : mImgOkGray;
            mStatusStateLabels[i].Enabled = enabled;
            break;
          case STATE_RESULT_FAILED:
            mStatusResultIcons[i].BackgroundImage = enabled ? mImgFail : mImgFailGray;
            mStatusStateLabels[i].Enabled = enabled;
            break;
          // Skipped rows keep their disabled labels; only the icon changes.
          case STATE_RESULT_SKIPPED:
            mStatusResultIcons[i].BackgroundImage = enabled ? mImgOk : mImgOkGray;
            break;
          default:
            mStatusStateLabels[i].Enabled = enabled;
            break;
          }
        }
      }
      // Disabling sets the block, but enabling here does not lift it; only SetState clears the
      // flag.
      if (!enabled) {
        mIgnoreStateUpdates = true;
      }
    }

    /**
     * Method is also called by connector instance, even when handling buffered notifications - these values are only stored and sent as UI messages
     */
    public void SetState(Int64 stateEnumValue, GuiDefs.VpnConnectionStateResult result, String notification) {
      // stateEnumValue indexes VpnConnectionStates directly, so it must be 0 to 7.
      ConnectionState state = VpnConnectionStates[stateEnumValue];
      GuiCommon.LogMessage("Setting state " + state + " result " + result.ToString() + (String.IsNullOrEmpty(notification) ? "" : " (" + notification + ")"));


      // Read before CURRENT is resolved; for CURRENT, state becomes mState, so stateIndex equals
      // curStateIndex and no rows are skipped.
      Int32 curStateIndex = mState.Index;
      if (state.Equals(CONN_STATE_CURRENT)) {
        state = mState;
      }
      Int32 stateIndex = state.Index;

      // Initialize IKE
      if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV1 || result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV2 || result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_SSL) {
        // An INIT result only switches type and bolds INIT; it sets no row result and does not
        // lift a block.
        if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV1) {
          this.ShowStates(GuiDefs.ConnectionType.IKEV1);
        } else if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV2) {
          this.ShowStates(GuiDefs.ConnectionType.IKEV2);
        } else if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_SSL) {
          this.ShowStates(GuiDefs.ConnectionType.SSL);
        }
        ActivateState(CONN_STATE_INIT, true);
        return;
      } else if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK) {
        // An OK result lifts a block left by an earlier failure, and then clears every row before
        // it is drawn again below; otherwise earlier rows keep their results.
        EnableConnectionStates(true, mIgnoreStateUpdates);
        GuiCommon.LogMessage("Connection state updates are accepted");
        mIgnoreStateUpdates = false;
      } else if (state.Equals(CONN_STATE_INIT) && result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_STARTED) {
        EnableConnectionStates(true, false);
        GuiCommon.LogMessage("Connection state updates are accepted");
        mIgnoreStateUpdates = false;
      } else {
        // Any other result is dropped while the block is set.
        if (mIgnoreStateUpdates) {
          GuiCommon.LogMessage("Ignoring connection state " + state + " result " + result.ToString() + " with message: " + notification);
          return;
        } else {
          // Special case for buffered connect
          if (!areConnectionStatesEnabled()) {
            EnableConnectionStates(true, false);
          }
        }
      }
      // Jumping ahead marks the rows in between Skipped; for example, IKEv1 at AUTH, row 1,
      // receiving TUNNEL, row 4, skips rows 2 and 3, CFG and VIP_GET.
      if (stateIndex > (curStateIndex + 1)) {
        // Skip states
        for (Int32 i = curStateIndex + 1; i < stateIndex; i++) {
          SetStateResult(VpnConnectionStatesTable[mConnectionTypeIndex][i], GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_SKIPPED);
        }
      }

      // Set result for current state
      SetStateResult(state, result);

      // Update state label
      if ((stateIndex >= curStateIndex) || (result != GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK)) {
        // The marker moves forward or onto any non-OK result, which is bolded; a late OK for an
        // earlier row leaves the marker where it is.
        ActivateState(state, result != GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK);
      }

      // Results dropped by the early returns above never reach this line, so mStateResult keeps
      // the last accepted result.
      mStateResult = result;
      // A failure blocks further updates until an OK or an INIT with STARTED arrives.
      if (result == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL) {
        GuiCommon.LogMessage("Connection state updates are ignored");
        mIgnoreStateUpdates = true;
      }
    }

    public bool IsBufferedConnectionEstablished(Int64 flags) {
      // Tests the success bit of the notification flags.
      return (flags & GuiDefs.SG_CONN_FLAG_SUCCESS) > 0;
    }

    /**
     * Handles buffered state notifications. That is, when the GUI is started with an established VPN connection.
     */
    public void HandleBufferedStateUpdate(Int64 stateEnumValue, GuiDefs.VpnConnectionStateResult result, Int64 flags, String notification) {
      ConnectionState state = VpnConnectionStates[stateEnumValue];
      GuiCommon.LogMessage("Updating GUI, state " + state + " result " + result.ToString() + " flags " + flags.ToString() + (String.IsNullOrEmpty(notification) ? "" : " (" + notification + ")"));

      // Reset connection state UI components
      SetState(CONN_STATE_INIT.EnumValue, GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT, "");

      // Only the IKEv1 and IKEv2 flags switch type; otherwise the shown type is kept. The SetState
      // call above has already marked INIT running and bolded it, unless updates were blocked.
      if ((flags & GuiDefs.SG_CONN_FLAG_IKEV1) > 0) {
        ShowStates(GuiDefs.ConnectionType.IKEV1);
      } else if ((flags & GuiDefs.SG_CONN_FLAG_IKEV2) > 0) {
        ShowStates(GuiDefs.ConnectionType.IKEV2);
      }

      // Reset state preceding the sent state
      Int32 pos = state.Index;
      // state.Index is read after ShowStates because it depends on the shown type; an established
      // connection uses NONE's row 6, so all six rows get a result below, otherwise only the rows
      // before the reported state do.
      Int32 lastState = IsBufferedConnectionEstablished(flags) ? CONN_STATE_NONE.Index : pos;

      // Unbolds every row and stores that state as mState, so the final SetState compares against
      // it and skips no rows.
      ActivateState(VpnConnectionStatesTable[mConnectionTypeIndex][lastState], false);

      bool vipSet = (flags & GuiDefs.SG_CONN_FLAG_VIP) > 0;
      for (Int32 i = 0; i < lastState; i++) {
        ConnectionState connState = VpnConnectionStatesTable[mConnectionTypeIndex][i];
        // Without the VIP flag, VIP_GET and VIP_UP show Skipped; for example, an established IKEv2
        // connection without it gives OK for INIT, AUTH, CFG and TUNNEL and Skipped for VIP_GET
        // and VIP_UP.
        if (vipSet) {
          SetStateResult(connState, GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK);
        } else if (connState.Equals(CONN_STATE_VIP_GET) || connState.Equals(CONN_STATE_VIP_UP)) {
          SetStateResult(connState, GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_SKIPPED);
        } else {
          SetStateResult(connState, GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_OK);
        }
      }

      // Update state (and disable following states, if state not ok)
      SetState(state.EnumValue, result, notification);
    }

    /** 
     * Property for renderer, current state index (or 'none') for bolding
     */
    public bool IsCurrentState(ConnectionState state) {
      // ConnectionState does not override Equals, so this is a reference comparison against the
      // shared static states.
      return mState.Equals(state);
    }

    /**
     * Property for renderer, compares the result of the current state
     */
    public Boolean IsCurrentResult(GuiDefs.VpnConnectionStateResult result) {
      // mStateResult is written only at the end of SetState, so notifications that return early do
      // not change it.
      return mStateResult == result;
    }

    /** Just for checkin in SetState, don't use for anything else. Called e.g in case of Authentication cancel, as all states except INIT are ignored */
    public void IgnoreStateUpdates() {
      // The flag is cleared only by SetState, on an OK result or an INIT with STARTED.
      mIgnoreStateUpdates = true;
    }
  }
}
