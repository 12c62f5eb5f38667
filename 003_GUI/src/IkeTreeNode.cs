/*
 * Shows one IKE entry as a tree node with seven child lines. The constructor fixes the
 * creation-time and port lines and adds all children. updateFields later rewrites the node's own
 * label and the five other lines, then marks the node as updated. Callers can clear that mark with
 * setUpdated(false) and read it with isUpdated.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace GUI
{
    class IkeTreeNode : TreeNode
    {
        private TreeNode mCreatedAt;

        private TreeNode mExpiresIn;

        private TreeNode mAuthentication;

        private TreeNode mPort;

        private TreeNode mEncrypt;

        private TreeNode mMac;

        private TreeNode mPrf;

        /// <summary>
        /// Identifier returned by getId; it never appears in any label text.
        /// </summary>
        private UInt32 mId;

        private UInt32 mVersion;

        /// <summary>
        /// Set to true by every updateFields call; only setUpdated can clear it.
        /// </summary>
        private Boolean mUpdated;

        public IkeTreeNode(UInt32 pId, UInt32 pVersion, Font pSubNodeFont, String pCreatedAt, String pPort, Boolean pPortIsLocal)
        {
            mId = pId;
            mVersion = pVersion;

            mUpdated = false;

            mCreatedAt = new SubNode(pSubNodeFont);
            mExpiresIn = new SubNode(pSubNodeFont);
            mAuthentication = new SubNode(pSubNodeFont);
            mEncrypt = new SubNode(pSubNodeFont);
            mMac = new SubNode(pSubNodeFont);
            mPrf = new SubNode(pSubNodeFont);

            mCreatedAt.Text = "Created at: " + pCreatedAt;
            mPort = new SubNode(pSubNodeFont);
            if (pPortIsLocal)
            {
                mPort.Text = "Local port: " + pPort;
            }
            else
            {
                mPort.Text = "TCP tunneling port: " + pPort;
            }

            // The order of these Add calls sets the display order, so mPort shows fourth even
            // though it is created last. The expiry, authentication and algorithm lines get their
            // text only from updateFields.
            Nodes.Add(mCreatedAt);
            Nodes.Add(mExpiresIn);
            Nodes.Add(mAuthentication);
            Nodes.Add(mPort);
            Nodes.Add(mEncrypt);
            Nodes.Add(mMac);
            Nodes.Add(mPrf);
        }

        private void updateNode(TreeNode pNode, String pText)
        {
            // Text is assigned only when it differs, so unchanged values leave the node untouched.
            if (pNode.Text != pText)
            {
                pNode.Text = pText;
            }
        }

        public void updateFields(String pGwAddr, String pExpiresIn, String pAuthentication, 
            String pEncrypt, String pMac, String pPrf)
        {
            this.updateNode(this, "IKEv" + mVersion.ToString() + " " + pGwAddr);
            this.updateNode(mExpiresIn, "Expires in: " + pExpiresIn);
            this.updateNode(mAuthentication, "Authentication method: " + pAuthentication);
            this.updateNode(mEncrypt, "Encrypt algorithm: " + pEncrypt);
            this.updateNode(mMac, "MAC algorithm: " + pMac);
            this.updateNode(mPrf, "PRF algorithm: " + pPrf);

            // The flag is set even when no text changed.
            this.setUpdated(true);
        }

        public UInt32 getId()
        {
            return mId;
        }

        public void setUpdated(Boolean pUpdated)
        {
            mUpdated = pUpdated;
        }

        public Boolean isUpdated()
        {
            return mUpdated;
        }
    }
}
