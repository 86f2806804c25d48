/* Stand-in for the program maker's native runtime-authorization library, the licence check that
   Program.RequireAuthorization calls. The real verifier can't be had here, so this one refuses
   every token and account. */
const char *belvarex_authorize_native(const char *token, const char *account) {
  (void)token;
  (void)account;
  return "localAuthorizationRefused";
}
