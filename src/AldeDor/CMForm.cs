/*
 * Part of the CMForm window that hosts a WebView2 page and links it to native handlers: the page
 * sends a JSON envelope whose "type" names a handler and whose optional "payload" carries
 * arguments, and each handler answers by posting a JSON string back. Handlers run on a thread-pool
 * thread, so every reply goes through _SafePostWebMessage, which moves the call onto the UI
 * thread. The two credential handlers derive a 32-byte key with PBKDF2-SHA256 over 100,000
 * iterations; registration returns it as base64, and login uses it as the HMAC-SHA256 key of a
 * short-lived JWT. A user close hides the window unless dev mode is on.
 */
using Common;
using Google.Apis.Util;
using Google.Cloud.BigQuery.V2;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Common.AppConfig;
using static AldeDor.CMForm;

namespace AldeDor
{
    public partial class CMForm : Form
    {
        #region //ファイル内定数

        #endregion


        /// <summary>[WEBビュー--Message受信機能]</summary>
        private async void _BrowserMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            #region //WVCallbacksの初期化
            // Webビューからの受け渡し関数定義
            var WVCallbacks = new Dictionary<string, Func<string, Task>>()
            {
                {"getInformation", getInformation},
                {"loggedIn", loggedIn},
                {"generateJwt", generateJwt},
                {"generatePwd",generatePwd},
                {"launchApp", launchApp},
                {"openSymerenAIPack", openSymerenAIPack},
                {"appSelectorOpened",appSelectorOpened },
                {"testCodeInvoker",testCodeInvoker },
                {"sendWsMessage",sendWsMessage},
                {"passwordRecovery",passwordRecovery},
                {"getUserSettingInfo",getUserSettingInfo},
                {"queryAzLog",queryAzLog},
                {"queryNuxtLog",queryNuxtLog },
                {"queryBqLog",queryBqLog },
                {"enterBqLogViewer",enterBqLogViewer },
                {"filterEntryInside",filterEntryInside },
                {"backToToolMenu",backToToolMenu },
                {"enterAdminTool",enterAdminTool },
                {"openBrowser",openBrowser },
                {"filterPerTask",filterPerTask},
                {"backToAppSelFromAdmin",backToAppSelFromAdmin},
                {"selectionWebPubSub",selectionWebPubSub},
                {"searchLogFromQr",searchLogFromQr}

            };
            #endregion

            // The raw message is JSON text; parsing it into an ExpandoObject lets the fields be
            // read dynamically.
            string json = args.WebMessageAsJson;
            dynamic envelope = Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>(json);
            // A message that deserializes to null gets no handler and no reply to the page, only a
            // log line.
            if (envelope == null)
            {
                SdLog.Err($"[wv2:msg-recv] Failed to deserialize message: {json}", ConsoleColor.Red);
                return;
            }

            // The type string is the dictionary key, and the default comparer makes the match
            // exact and case-sensitive.
            dynamic functionName = envelope.type?.ToString();



            // A type with no registered handler is dropped without logging or reply.
            if (WVCallbacks.ContainsKey(functionName))
            {
                try
                {
                    // The payload is serialized back to JSON text so every handler takes a string.
                    // A missing payload becomes the empty string, which generatePwd and
                    // generateJwt answer with an error reply. For example, {"type":"generateJwt"}
                    // produces errorLogin.
                    dynamic payloadJson = ((ExpandoObject)envelope).Has("payload")
                      ? JsonConvert.SerializeObject(envelope.payload)
                      : string.Empty;

                    // Running on the thread pool keeps the UI thread free during the
                    // 100,000-iteration key derivation, but handlers must therefore not touch
                    // controls directly.
                    await Task.Run(() => WVCallbacks[(string)functionName]((string)payloadJson)); // 例外は下の catch で記録する
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, tagged with the envelope type that
                    // selected the handler.
                    SdLog.Err($"[wv2:msg-recv] Error processing message type '{envelope.type}': {ex.Message}", ConsoleColor.Red);
                }
            }
        }
        /// <summary>[FORM-閉じるｲﾍﾞﾝﾄ]</summary>
        private void _FormClosing(object sender, FormClosingEventArgs e)
        {
            // Other close reasons, such as an application exit or a system shutdown, close the
            // form normally, and so does a user close in dev mode.
            if (e.CloseReason == CloseReason.UserClosing && !_EnvManager.IsDevMode)
            {
                // Cancelling and hiding keeps the form and its WebView alive, so it can be shown
                // again with its page state intact.
                e.Cancel = true;
                this.Hide();
            }
        }
        ///// <summary>[目視ハンドル破棄ｲﾍﾞﾝﾄ]</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // トレイアイコンを残さない (Mono の Application.Exit は FormClosed を出さずに Dispose だけする)
            if (disposing) _TrayIcon?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>[目視コンポーネント初期化]</summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(CMForm));
            _Browser = new WebView2();
            ((System.ComponentModel.ISupportInitialize)_Browser).BeginInit();
            SuspendLayout();
            _Browser.AllowExternalDrop = true;
            _Browser.CreationProperties = null;
            _Browser.DefaultBackgroundColor = System.Drawing.Color.White;
            _Browser.Dock = DockStyle.Fill;
            _Browser.Location = new System.Drawing.Point(0, 0);
            _Browser.Name = "_Browser";
            _Browser.Size = new System.Drawing.Size(1006, 913);
            _Browser.TabIndex = 0;
            _Browser.ZoomFactor = 1D;
            AutoScaleDimensions = new System.Drawing.SizeF(8f, 20f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1006, 913);
            Controls.Add(this._Browser);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "CMForm";
            Text = "AldeDor";
            FormClosing += new FormClosingEventHandler(_FormClosing);
            ((System.ComponentModel.ISupportInitialize)_Browser).EndInit();
            ResumeLayout(false);
        }

        /// <summary>登録用のパスワードハッシュを生成する</summary>
        private async Task generatePwd(string msg)
        {
            // An empty payload and an unparsable payload get the same errorRegister reply.
            if (string.IsNullOrEmpty(msg))
            {
                _SafePostWebMessage(new
                {
                    type = "errorRegister",
                    payload = "不正値のため処理できません."
                }.ToJson());
                return;
            }
            // payload { salt, pwd, uid, mail, gid }
            var tmpAns = msg.ToAnonType(new
            {
                salt = "",
                pwd = "",
                uid = "",
                mail = "",
                gid = ""
            });
            // When the payload cannot be mapped onto the salt, pwd, uid, mail and gid shape, the
            // method sends the error reply and stops.
            if (tmpAns == null)
            {
                _SafePostWebMessage(new
                {
                    type = "errorRegister",
                    payload = "不正値のため処理できません."
                }.ToJson());
                return;
            }

            // A salt that is not valid base64 throws here; the dispatcher logs the exception and
            // the page gets no reply.
            byte[] saltBytes = Convert.FromBase64String(tmpAns.salt);
            // The decoded salt must be at least 16 bytes. For example, a 24-character base64
            // string ending in "==" decodes to exactly 16 bytes and passes.
            if (saltBytes.Length < 16)
            {
                _SafePostWebMessage(new
                {
                    type = "errorRegister",
                    payload = "SALT不正値のため処理できません."
                }.ToJson());
                return;

            }
            // generateJwt uses the same password, salt, iteration count and hash, so the same
            // input yields the same 32 bytes in both methods.
            using var kdf = new Rfc2898DeriveBytes(
                       password: tmpAns.pwd,
                       salt: saltBytes,//rfc生成では[16]固定らしい
                       iterations: 100_000,
                       hashAlgorithm: HashAlgorithmName.SHA256
                   );
            // The 32 bytes (256 bits) encode to a 44-character base64 string in the reply payload.
            byte[] tmpHashBytes = kdf.GetBytes(32);
            // The reply repeats the form fields and adds the currently selected app name, so the
            // page can complete the registration with both.
            var reObj = new
            {
                type = "registerUser",
                payload = Convert.ToBase64String(tmpHashBytes),
                pwd = tmpAns.pwd,
                uid = tmpAns.uid,
                mail = tmpAns.mail,
                gid = tmpAns.gid,
                app = _CurrentSelectedLaunchAppName
            }.ToJson();//我流JSON

            _SafePostWebMessage(reObj);
        }

        /// <summary>ログイン用のJWTを生成する</summary>
        private async Task generateJwt(string msg)
        {
            // Input checks match generatePwd, but the error reply type is errorLogin.
            if (string.IsNullOrEmpty(msg))
            {
                _SafePostWebMessage(new
                {
                    type = "errorLogin",
                    payload = "不正値のためログインできません."
                }.ToJson());
                return;
            }
            // payload { salt, pwd, uid, gid, challenge, aid }
            var tmpAns = msg.ToAnonType(new
            {
                salt = "",
                pwd = "",
                uid = "",
                gid = "",
                challenge = "",
                aid = ""
            });
            if (tmpAns == null)
            {
                _SafePostWebMessage(new
                {
                    type = "errorLogin",
                    payload = "不正値のためログインできません."
                }.ToJson());
                return;
            }
            using var kdf = new Rfc2898DeriveBytes(
                        password: tmpAns.pwd,
                        salt: Convert.FromBase64String(tmpAns.salt),//rfc生成では[16]固定らしい
                       iterations: 100_000,
                       hashAlgorithm: HashAlgorithmName.SHA256
                   );
            // This derived value is not sent to the page; it is used only as the signing key, so a
            // verifier holding the registered hash can check the signature.
            byte[] tmpHashBytes = kdf.GetBytes(32);
            var jwtHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            // The claims carry the ids and challenge from the page. Expiry is 6 minutes ahead and
            // issued-at is 2 minutes back. For example, a token created at 12:00 UTC gets iat
            // 11:58 and exp 12:06.
            var tokenDescriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
            {
                Subject = new System.Security.Claims.ClaimsIdentity(
                    new[] {new System.Security.Claims.Claim("uid", tmpAns.uid),
                           new System.Security.Claims.Claim("gid", tmpAns.gid),
                           new System.Security.Claims.Claim("challenge", tmpAns.challenge),
                           new System.Security.Claims.Claim("aid", tmpAns.aid)
                    }
                ),
                Expires = DateTime.UtcNow.AddMinutes(6),
                IssuedAt = DateTime.UtcNow.AddMinutes(-2),
                SigningCredentials = new Microsoft.IdentityModel.Tokens.SigningCredentials
                    (new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(tmpHashBytes),
                    Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256)
            };
            // WriteToken below turns the token into the compact header.payload.signature string
            // sent as tryLogin.
            Microsoft.IdentityModel.Tokens.SecurityToken token = jwtHandler.CreateToken(tokenDescriptor);

            //create string representing an encoded and yet signed JWT token
            string tmpJwt = jwtHandler.WriteToken(token);
            var reObj = new
            {
                type = "tryLogin",
                payload = tmpJwt
            }.ToJson();//我流JSON

            _SafePostWebMessage(reObj);
        }




        /// <summary>ログイン情報を反映する</summary>
        private async Task getInformation(string msg)
        {
            // With no selected app, or one missing from the config, the method returns and the
            // page gets no reply.
            if (string.IsNullOrEmpty(_CurrentSelectedLaunchAppName) || !_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName))
            {
                return;
            }
            var tmpAp = _AppConfig[_CurrentSelectedLaunchAppName];
            // loginFill returns the stored user id and password of the selected app so the page
            // can prefill its login form.
            var reObj = new
            {
                type = "loginFill",
                payload = tmpAp.CM_GetUserId(_CurrentSelectedLaunchAppName),
                pwd = tmpAp.CM_GetPwd(_CurrentSelectedLaunchAppName),
                app = _CurrentSelectedLaunchAppName
            }.ToJson();//我流JSON

            _SafePostWebMessage(reObj);
        }

        /// <summary>ユーザ情報を取得し反映する</summary>
        private async Task getUserSettingInfo(string msg)
        {
            // Same precondition as getInformation: no selected, configured app means no reply.
            if (string.IsNullOrEmpty(_CurrentSelectedLaunchAppName) || !_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName))
            {
                return;
            }
            var tmpAp = _AppConfig[_CurrentSelectedLaunchAppName];
            // The values come from the selected app's config entry, not from the incoming message,
            // which is ignored.
            var reObj = new
            {
                type = "userSettingInfo",
                userId = tmpAp.UserId,
                accountId = tmpAp.Acid,
                email = tmpAp.Email,
                app = _CurrentSelectedLaunchAppName
            }.ToJson();//我流JSON

            _SafePostWebMessage(reObj);
        }

        /// <summary>パスワードを忘れたへ遷移</summary>
        private async Task passwordRecovery(string msg)
        {

            // The method returns without navigating unless the guard passes for both the selected
            // app name and the message; p2 is the value parsed below.
            if (!Guard.AllNotNullOrEmpty
                                   (out string p1, out string p2, _CurrentSelectedLaunchAppName, msg))
            {
                return;
            }
            // msg { gid, uid, ma }
            var tmpAns = p2.ToAnonType(new
            {
                gid = "",
                uid = "",
                ma = ""
            });
            // A payload that does not fit the gid, uid and ma shape ends the method without
            // navigation or reply.
            if (tmpAns == null)
            {
                return;
            }
            // Each value is percent-escaped so characters such as & or = cannot split the query.
            // For example, a uid of "a&b" is sent as "a%26b".
            string targetUrl = $"{_EnvManager.PasswordRecovery}" +
                   $"?uid={Uri.EscapeDataString(tmpAns.uid)}" +
                   $"&gid={Uri.EscapeDataString(tmpAns.gid)}" +
                   $"&ma={Uri.EscapeDataString(tmpAns.ma)}";
            await _SafeNavigate(targetUrl);
        }

        /// <summary>WebViewに安全にメッセージを送信（UIスレッド保証付き）</summary>
        private void _SafePostWebMessage(string msg)
        {
            // CoreWebView2 may only be used on the UI thread. Handlers arrive here from the thread
            // pool, so Invoke runs the post on the UI thread and blocks the caller until it has
            // run.
            if (InvokeRequired)
            {
                Invoke(new Action(() => _Browser.CoreWebView2.PostWebMessageAsString(msg)));
            }
            else
            {
                _Browser.CoreWebView2.PostWebMessageAsString(msg);
            }
        }
    }
}
