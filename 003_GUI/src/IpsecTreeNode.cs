/*
 * Shows one IPsec connection as a tree node labelled with its remote selector, with child nodes
 * that each hold one detail as text. The constructor builds the child nodes with a shared font.
 * updateFields formats the given values into their texts and sets the updated flag, which callers
 * read with isUpdated and clear with setUpdated(false); getId returns the id passed at
 * construction.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GUI {
	class IpsecTreeNode : TreeNode {
		private TreeNode mLocalSelector, mGwAddr, mRekeys, mExpires;
		private TreeNode mSpiEsp, mIPcomp, mEncrypt, mMac, mOutPackets, mInPackets;
		private TreeNode mDroppedPackets;
		private TreeNode mPmtu;

		private uint mId;
		private bool mUpdated;

		/// <summary>
		/// Each child node gets the same font object and starts with empty text until updateFields
		/// runs.
		/// </summary>
		public IpsecTreeNode(uint pId, Font pSubNodeFont, string pRemoteSelector) {
			Text = "IPsec "+ pRemoteSelector;

			mId = pId;

			mUpdated = false;

			mLocalSelector  = new SubNode(pSubNodeFont);
			mGwAddr         = new SubNode(pSubNodeFont);
			mRekeys         = new SubNode(pSubNodeFont);
			mExpires        = new SubNode(pSubNodeFont);
			mSpiEsp         = new SubNode(pSubNodeFont);
			mIPcomp         = new SubNode(pSubNodeFont);
			mEncrypt        = new SubNode(pSubNodeFont);
			mMac            = new SubNode(pSubNodeFont);
			mOutPackets     = new SubNode(pSubNodeFont);
			mInPackets      = new SubNode(pSubNodeFont);
			mDroppedPackets = new SubNode(pSubNodeFont);
			mPmtu           = new SubNode(pSubNodeFont);

			Nodes.Add(mLocalSelector);
			Nodes.Add(mRekeys);
			Nodes.Add(mExpires);
			Nodes.Add(mSpiEsp);
			Nodes.Add(mIPcomp);
			Nodes.Add(mEncrypt);
			Nodes.Add(mMac);
			Nodes.Add(mOutPackets);
			Nodes.Add(mInPackets);
			Nodes.Add(mPmtu);
		}

		//Update node's text only if there has been a change
		private void updateNode(TreeNode pNode, string pText) {
			// Comparing first means an unchanged text is not assigned again.
			if(pNode.Text != pText)
				pNode.Text = pText;
		}

		public void updateFields(string pLocalSelector, string pGwAddr, uint pRekeys, 
				string pExpiresSec, ulong pExpiresBytes, string pSpiEspIn,
				string pSpiEspOut, string pIPcomp, string pEncrypt, string pMac,
				ulong pOutPackets, ulong pInPackets, ulong pDroppedPackets,
				uint pPmtuDisabled, uint pPmtu) {
			updateNode(mGwAddr, "Gateway: " + pGwAddr);
			updateNode(mLocalSelector, "Local traffic selector: " + pLocalSelector);
			updateNode(mRekeys, "Num. of rekeys: " + pRekeys.ToString());

			// ulong.MaxValue means no byte limit, so only the seconds text is shown.
			if(pExpiresBytes != ulong.MaxValue) {
				bool inKb = false, inMb = false;

				//if > 10 kB then print kB
				if(pExpiresBytes / 1024 > 10) {
					inKb = true;
					pExpiresBytes /= 1024;
				}
				//if > 10MB then print MB
				if(pExpiresBytes / 1024 > 10) {
					inMb = true;
					pExpiresBytes /= 1024;
				}

				updateNode(mExpires, "Expires in: " + pExpiresSec+ " / " +
						pExpiresBytes.ToString() + " " + (inMb ? "MB" : inKb ? "kB" : "B"));
			} else
				updateNode(mExpires, "Expires in: " + pExpiresSec);

			updateNode(mSpiEsp,  "SPI (In / Out): " + pSpiEspIn + " / " + pSpiEspOut);
			updateNode(mIPcomp, "Compression algorithm: " + pIPcomp);
			updateNode(mEncrypt, "Encrypt algorithm: " + pEncrypt);
			updateNode(mMac, "MAC algorithm: " + pMac);
			updateNode(mOutPackets, "Sent packets: " + pOutPackets.ToString());
			updateNode(mInPackets, "Received packets: " + pInPackets.ToString());
			updateNode(mDroppedPackets, "Dropped packets: " + pDroppedPackets.ToString());
			// A nonzero pPmtuDisabled wins; otherwise a zero pPmtu gets its own message, and any
			// other value is printed as a number.
			updateNode(mPmtu, "Path MTU: " +
					 (pPmtuDisabled != 0? "disabled" : (pPmtu == 0? "No ICMP messages received" : "" + pPmtu)));
			setUpdated(true);
		}

		public uint getId() {
			return mId;
		}

		public void setUpdated(bool pUpdated) {
			mUpdated = pUpdated;
		}

		public bool isUpdated() {
			return mUpdated;
		}
	}

	/// <summary>
	/// A tree node whose only addition is setting NodeFont from the constructor argument.
	/// </summary>
	class SubNode : TreeNode {
		public SubNode(Font pFont) {
			NodeFont = pFont;
		}
	}
}
