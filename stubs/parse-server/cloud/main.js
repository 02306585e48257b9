// Stand-in for the DIVR server's cloud code: only what the app relies on (FindUsers, verification codes, token spending,
// delete requests).
const M = { useMasterKey: true };
const fail = msg => { throw new Parse.Error(Parse.Error.SCRIPT_FAILED, msg); };

async function needUser(request)
{
    if (!request.user) fail('Login required');
    return request.user.fetch(M);
}

Parse.Cloud.define('FindUsers', async request =>
{
    const { latitude, longitude } = request.params;
    const here = new Parse.GeoPoint(Number(latitude), Number(longitude));
    const near = new Parse.Query('GeoPresence').equalTo('Current', true).withinMiles('Location', here, 100).limit(1000);
    const presences = await near.find(M);
    if (presences.length === 0) return [];
    const order = new Map(presences.map((p, i) => [p.id, i]));
    const users = await new Parse.Query('PublicUserData').containedIn('Presence', presences).limit(1000).find(M);
    const rank = u => order.get(u.get('Presence').id);
    return users.filter(u => !u.get('Banned')).sort((a, b) => rank(a) - rank(b)).slice(0, 100);
});

Parse.Cloud.beforeSave('VerificationRequest', async request =>
{
    const user = await needUser(request);
    const to = request.object.get('Email') || user.get('email');
    if (!to) fail('No email address');
    const code = 100000 + Math.floor(Math.random() * 900000);
    const vc = new Parse.Object('VerificationCode', { User: user, Code: code });
    vc.setACL(new Parse.ACL());
    await vc.save(null, M);
    await Parse.Cloud.sendEmail({ to, subject: 'DIVR verification code', text: `Your DIVR verification code is ${code}.` });
});

const masterOnly = request => { if (!request.master) fail('Forbidden'); };
Parse.Cloud.beforeFind('VerificationCode', masterOnly);
Parse.Cloud.beforeSave('VerificationCode', masterOnly);

Parse.Cloud.beforeSave('VerificationCheck', async request =>
{
    const user = await needUser(request);
    const last = await new Parse.Query('VerificationCode').equalTo('User', user).descending('createdAt').first(M);
    if (!last || last.get('Code') !== Number(request.object.get('VerificationCode'))) fail('Invalid verification code');
    user.set('Verified', true);
    await user.save(null, M);
});

Parse.Cloud.beforeSave('TokenReceipt', async request =>
{
    if (request.original) return;
    const user = await needUser(request);
    const receipt = request.object;
    const inventory = user.get('Inventory');
    if (!inventory) fail('No inventory');
    await inventory.fetch(M);
    const cost = receipt.get('TokenCost') || 0;
    if (!inventory.get('InfiniteCoins'))
    {
        if ((inventory.get('Coins') || 0) < cost) fail('Not enough tokens');
        inventory.increment('Coins', -cost);
    }
    if (receipt.get('Item') === 'PicSlot') inventory.set('PicSlots', (inventory.get('PicSlots') || 1) + 1);
    await inventory.save(null, M);
    receipt.set('Owner', user);
    const group = receipt.get('SavedGroup');
    if (group)
    {
        group.set('Saved', true);
        await group.save(null, M);
    }
});

Parse.Cloud.beforeSave('DeleteRequest', async request =>
{
    if (request.user && !request.original) request.object.set('Owner', request.user);
});
